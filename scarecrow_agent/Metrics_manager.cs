/*
 * Collects a snapshot of the machine, user, agent version and license details and posts it as JSON
 * to a fixed check-in URL. The install ID is kept in the registry under HKEY_LOCAL_MACHINE so it
 * survives restarts. Both IDs sit in static fields shared by every instance. init_device_ids must
 * run before report_metric_data, because the report reads device_id. A failed send is only logged
 * and never thrown.
 */
using Microsoft.IdentityModel.Tokens;
using Scarecrow;
using System;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.Json;
using DeviceId.Windows;
using DeviceId;
using DeviceId.Windows.Wmi;


namespace scarecrow_agent
{
    [SupportedOSPlatform("windows")]
    public partial class Metrics_manager
    {
        private static string METRICS_URI = "https://metrics.example/checkin";
        private static string REG_ROOT = "HKEY_LOCAL_MACHINE\\Software\\scarecrow";

        /// <summary>
        /// Static, so every Metrics_manager instance sees the same values. If report_metric_data
        /// runs before these are set, the payload carries null.
        /// </summary>
        public static string install_id;
        public static string device_id;


        public Metrics_manager()
        {
        }

        public void init_device_ids()
        {
            create_install_id();
            create_device_id();
        }

        /// <summary>
        /// Opens SOFTWARE\Scarecrow for writing and creates it if absent. Returns true when a
        /// stored ID is reused. Returns false when a new GUID is generated and written back, so a
        /// false result marks the first run on this machine.
        /// </summary>
        public bool create_install_id()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Scarecrow", true);

            // GetValue returns null when the value is missing. A stored value of a non-string type
            // would make this cast throw.
            string val = (string)key.GetValue("install_id");
            if (val == null)
            {
                install_id = Guid.NewGuid().ToString();
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"New install, generating ID - {install_id}", LogLevelType.Debug);
                key.SetValue("install_id", install_id);
                return false;
            }

            install_id = val;
            Scarecrow_agent.my_scarecrow.LogOutput(this, $"Install ID - {val}", LogLevelType.Debug);
            return true;
        }


        public async Task report_metric_data()
        {
            Scarecrow_agent.my_scarecrow.LogOutput(this, "Gathering system metric data", LogLevelType.Debug);
            
            metric_data send_me = new metric_data()
            {
                device_id = Metrics_manager.device_id,
                scarecrow_version = Scarecrow_agent.SCARECROW_VERSION,
                machine_name= Environment.MachineName,
                os_version = Environment.OSVersion.Version.ToString(),
                user_name = Environment.UserName,
                time_zone = TimeZoneInfo.Local.DisplayName,
                license_level = Scarecrow_agent.my_scarecrow.license_manager.get_license_level(),
                license_type = Scarecrow_agent.my_scarecrow.license_manager.get_license_type(),
                license_issued_to = Scarecrow_agent.my_scarecrow.license_manager.get_license_issued_to()
            };

            // By default JsonSerializer keeps property names as written, so the JSON keys are the
            // snake_case names such as "device_id".
            string serialized = JsonSerializer.Serialize(send_me);

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(METRICS_URI);

            var content = new StringContent(serialized, Encoding.UTF8, "application/json");

            // Only the send is guarded. Exceptions from gathering the fields or building the
            // request reach the caller.
            try
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, "Sending metric data to server", LogLevelType.Debug);
                var result = await httpClient.PostAsync(METRICS_URI, content);
                // IsSuccessStatusCode is true for every 2xx status, so a 204 also counts as
                // success.
                if (result.IsSuccessStatusCode)
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this,"Metric data report succeeded", LogLevelType.Debug);
                } else
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, "Metric data report failed (did not return 200 OK)", LogLevelType.Debug);
                }

            }
            catch (Exception ex)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Failed to report metric data: {ex}", LogLevelType.Error);
            }
        }
    }


    /// <summary>
    /// Payload shape for the check-in. The property names are the JSON field names the server
    /// receives.
    /// </summary>
    class metric_data
    {
        public string device_id { get; set; }
        public string machine_name { get; set; }
        public string os_version { get; set; }
        public string user_name { get; set; }
        public string time_zone { get; set; }
        public string scarecrow_version { get; set; }
        public string license_level { get; set; }
        public string license_type { get; set; }
        public string license_issued_to { get; set; }
    }



}
