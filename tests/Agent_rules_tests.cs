extern alias agent;

using System.Security.Cryptography;
using agent::scarecrow_agent;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;
using Registry = agent::Microsoft.Win32.Registry;

namespace scarecrow_tests
{
    // The rules that the agent's jobs rest on, called in this process; the registry and Task Scheduler are the agent's stand-ins
    public class Config_manager_tests
    {
        private static Config_manager load(string xml)
        {
            string config_file = Path.GetTempFileName();
            File.WriteAllText(config_file, xml);
            var config_manager = new Config_manager();
            Assert.True(config_manager.load_config(config_file));
            return config_manager;
        }

        [Fact]
        public void process_names_and_registry_keys_are_read()
        {
            var config_manager = load("<scarecrow><process><name>procmon</name></process>"
                + "<registry_key><root>HKEY_LOCAL_MACHINE</root><name>SOFTWARE\\\\Wireshark</name></registry_key></scarecrow>");

            Assert.Equal(new[] { "procmon" }, config_manager.get_process_names());
            Assert.Equal(new[] { new KeyValuePair<string, string>("HKEY_LOCAL_MACHINE", "SOFTWARE\\\\Wireshark") }, config_manager.get_registry_keys());
        }

        [Fact]
        public void an_entry_without_its_name_is_skipped()
        {
            var config_manager = load("<scarecrow><process></process><process><name>x64dbg</name></process>"
                + "<registry_key><root>HKEY_LOCAL_MACHINE</root></registry_key></scarecrow>");

            Assert.Equal(new[] { "x64dbg" }, config_manager.get_process_names());
            Assert.Empty(config_manager.get_registry_keys());
        }

        [Fact]
        public void a_missing_file_is_not_loaded()
        {
            Assert.False(new Config_manager().load_config(Path.Combine(Path.GetTempPath(), "no_such_scarecrow_conf.xml")));
        }
    }

    public class Registry_manager_tests
    {
        [Fact]
        public void cleanup_removes_from_the_first_new_part_and_keeps_what_stood_before()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Standing_vendor", true);
            var registry_manager = new Registry_manager();

            Assert.True(registry_manager.create_registry_key("HKEY_LOCAL_MACHINE", "SOFTWARE\\\\Standing_vendor\\\\New_tool\\\\Settings"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Standing_vendor\\New_tool\\Settings", false));

            registry_manager.delete_all_registry_keys();

            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Standing_vendor\\New_tool", false));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Standing_vendor", false));
            Assert.Empty(registry_manager.get_running_registry_artifacts());
        }

        [Fact]
        public void cleanup_of_a_key_with_single_separators_removes_its_new_parents()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE", true);
            var registry_manager = new Registry_manager();

            Assert.True(registry_manager.create_registry_key("HKEY_LOCAL_MACHINE", "SOFTWARE\\Single_vendor\\New_tool"));
            registry_manager.delete_all_registry_keys();

            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Single_vendor", false));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("SOFTWARE", false));
        }

        [Fact]
        public void an_unknown_root_is_refused()
        {
            var registry_manager = new Registry_manager();

            Assert.False(registry_manager.create_registry_key("HKEY_CURRENT_USER", "SOFTWARE\\\\Refused_tool"));
            Assert.Empty(registry_manager.get_running_registry_artifacts());
        }
    }

    public class License_manager_tests
    {
        [Fact]
        public void a_string_that_is_not_a_jwt_is_refused()
        {
            var license_manager = new License_manager();

            Assert.False(license_manager.set_license_token("not a licence"));
            Assert.Equal("FREE", license_manager.get_license_level());
        }

        [Fact]
        public void a_jwt_signed_with_another_key_is_refused()
        {
            var other_key = new ECDsaSecurityKey(ECDsa.Create(ECCurve.NamedCurves.nistP384));
            string token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = "license.vendor.example",
                Claims = new Dictionary<string, object> { ["license_type"] = "PRO", ["issued_to"] = "someone" },
                SigningCredentials = new SigningCredentials(other_key, SecurityAlgorithms.EcdsaSha384)
            });
            var license_manager = new License_manager();

            Assert.False(license_manager.set_license_token(token));
            Assert.Equal("FREE", license_manager.get_license_level());
            Assert.Equal("null", license_manager.get_license_token());
        }
    }

    public class Autostart_tests
    {
        [Fact]
        public void the_startup_task_is_created_and_deleted()
        {
            // the agent makes its SOFTWARE\Scarecrow key at start, before anything turns autostart on
            Scarecrow_agent.my_scarecrow.metrics_manager.create_install_id();

            Assert.True(Autostart.enable_auto_start());
            Assert.True(Autostart.does_startup_task_exists());

            Assert.True(Autostart.disable_auto_start());
            Assert.False(Autostart.does_startup_task_exists());
        }
    }
}
