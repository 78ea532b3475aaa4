extern alias agent;

using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using scarecrow_gui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace scarecrow_tests
{
    // The agent's IPC jobs, called as the GUI calls them: through Ipc_handler, against the agent's program
    public class Agent_ipc_tests : IClassFixture<Agent_process>
    {
        private static readonly string[] config_registry_keys =
        {
            "SOFTWARE\\\\VMware, Inc.\\\\VMware Tools",
            "SOFTWARE\\\\Oracle\\\\VirtualBox Guest Additions",
            "SYSTEM\\\\CurrentControlSet\\\\Services\\\\VBoxGuest",
            "SOFTWARE\\\\Wireshark"
        };

        [Fact]
        public async Task ping_is_answered()
        {
            Assert.True(await Ipc_handler.send_scarecrow_agent_ping());
        }

        [Fact]
        public async Task version_is_the_agents()
        {
            Assert.Equal(agent::scarecrow_agent.Scarecrow_agent.SCARECROW_VERSION, await Ipc_handler.send_get_scarecrow_version());
        }

        [Fact]
        public async Task turn_on_creates_the_config_registry_keys()
        {
            Assert.True(await Ipc_handler.send_scarecrow_turn_on());

            Assert.True(await Ipc_handler.send_scarecrow_is_running());
            Assert.Equal(config_registry_keys, await Ipc_handler.send_get_scary_registry());
            await Ipc_handler.send_scarecrow_turn_off();
        }

        [Fact]
        public async Task turn_off_removes_everything()
        {
            await Ipc_handler.send_scarecrow_turn_on();

            Assert.True(await Ipc_handler.send_scarecrow_turn_off());

            Assert.False(await Ipc_handler.send_scarecrow_is_running());
            Assert.Empty(await Ipc_handler.send_get_scary_registry());
            Assert.Empty(await Ipc_handler.send_get_scary_processes());
        }

        [Fact]
        public async Task tracked_items_hold_the_registry_keys_as_keys()
        {
            await Ipc_handler.send_scarecrow_turn_on();

            var tracked = JsonReader.GetTracked();

            Assert.Equal(config_registry_keys, tracked.Where(item => item.object_type == Scarecrow_tracked_object_types.key).Select(item => item.parameter));
            await Ipc_handler.send_scarecrow_turn_off();
        }

        [Fact]
        public async Task license_of_an_agent_without_one_is_free()
        {
            Assert.Equal("FREE", await Ipc_handler.send_get_license_level());
            Assert.Equal("null", await Ipc_handler.send_get_license_type());
            Assert.Equal("null", await Ipc_handler.send_get_license_issued_to());
            Assert.Equal("null", await Ipc_handler.send_get_license_key());
        }

        [Fact]
        public async Task autostart_turns_on_and_off()
        {
            Assert.True(await Ipc_handler.send_scarecrow_autostart_turn_on());
            Assert.True(await Ipc_handler.send_scarecrow_is_autostart_enabled());

            Assert.True(await Ipc_handler.send_scarecrow_autostart_turn_off());
            Assert.False(await Ipc_handler.send_scarecrow_is_autostart_enabled());
        }

        [Theory]
        [InlineData("this is not json")]
        [InlineData("{\"Version\":1,\"error\":false,\"Type\":\"request\",\"Action\":\"dance\"}")]
        public async Task a_bad_request_gets_the_failed_message_and_the_agent_goes_on(string request)
        {
            var pipe = new NamedPipeClientStream(".", "scarecrow_ipc_server", PipeDirection.InOut, PipeOptions.None);
            pipe.Connect(2000);
            new StreamWriter(pipe) { AutoFlush = true }.WriteLine(request);

            var response = JsonSerializer.Deserialize<Ipc_message>(new StreamReader(pipe).ReadLine());

            Assert.True(response.error);
            Assert.Equal("oi! wtf you doing?", response.Body);
            Assert.True(await Ipc_handler.send_scarecrow_agent_ping());
        }

        [Fact]
        public async Task a_client_that_closes_without_a_line_leaves_the_agent_serving()
        {
            var pipe = new NamedPipeClientStream(".", "scarecrow_ipc_server", PipeDirection.InOut, PipeOptions.None);
            pipe.Connect(2000);
            pipe.Dispose();

            Assert.True(await Ipc_handler.send_scarecrow_agent_ping());
        }

        [Fact]
        public async Task polling_the_agent_leaves_no_pipe_or_trace_listener_behind()
        {
            // the first call opens what the process keeps for all its sockets
            Assert.True(await Ipc_handler.send_scarecrow_agent_ping());
            int open_files = Directory.GetFileSystemEntries("/proc/self/fd").Length;

            for (int i = 0; i < 20; i++)
                await Ipc_handler.send_scarecrow_agent_ping();
            Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length, 0, open_files + 5);

            for (int i = 0; i < 20; i++)
                await Ipc_handler.send_scarecrow_is_running();
            Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length, 0, open_files + 5);

            Assert.Single(Trace.Listeners.OfType<ConsoleTraceListener>());
        }
    }

    public class Agent_exit_tests : IClassFixture<Agent_process>
    {
        private readonly Agent_process agent_process;

        public Agent_exit_tests(Agent_process agent_process)
        {
            this.agent_process = agent_process;
        }

        [Fact]
        public void exit_says_goodbye_and_ends_the_agent()
        {
            Assert.True(Ipc_handler.send_exit());

            Assert.True(agent_process.process.WaitForExit(10000));
        }
    }
}
