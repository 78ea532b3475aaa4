extern alias agent;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace scarecrow_tests
{
    public class Metrics_tests
    {
        [Fact]
        public void the_check_in_at_start_reaches_the_metrics_server()
        {
            // Binding port 0 lets the OS pick a free port; stopping the listener releases it so
            // metrics_server can bind the same number.
            var free_port = new TcpListener(IPAddress.Loopback, 0);
            free_port.Start();
            int port = ((IPEndPoint)free_port.LocalEndpoint).Port;
            free_port.Stop();
            string certificate_file = Path.Combine(Path.GetTempPath(), $"metrics_example_{port}.pem");
            using var server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "metrics_server"), $"{certificate_file} {port}")
            {
                RedirectStandardOutput = true
            });
            try
            {
                // The agent must start only after the server is listening, or its check-in finds
                // no proxy.
                Assert.StartsWith("metrics_server: listening", server.StandardOutput.ReadLine());

                // HTTPS_PROXY sends the agent's traffic to the local server, and SSL_CERT_FILE
                // points at the certificate path the server was given.
                using var agent_process = new Agent_process(new Dictionary<string, string>
                {
                    ["HTTPS_PROXY"] = $"http://127.0.0.1:{port}",
                    ["SSL_CERT_FILE"] = certificate_file
                });
                // The first line after the listening banner is taken as the check-in JSON.
                var check_in_line = server.StandardOutput.ReadLineAsync();
                Assert.True(check_in_line.Wait(20000), "no check-in arrived");

                var check_in = JsonDocument.Parse(check_in_line.Result).RootElement;
                string logged_device_id = agent_process.wait_for_log("Device ID - ").Split("Device ID - ")[1];
                Assert.Equal(agent::scarecrow_agent.Scarecrow_agent.SCARECROW_VERSION, check_in.GetProperty("scarecrow_version").GetString());
                Assert.Equal(logged_device_id, check_in.GetProperty("device_id").GetString());
                Assert.Equal("FREE", check_in.GetProperty("license_level").GetString());
                Assert.Equal(Environment.MachineName, check_in.GetProperty("machine_name").GetString());
                agent_process.wait_for_log("Metric data report succeeded");
            }
            finally
            {
                // Kill runs in finally so a failed assertion does not leave the server running.
                server.Kill();
            }
        }
    }
}
