/*
 * Helpers that check on the separate agent: whether its process exists, whether it answers an IPC
 * ping, and starting it from a fixed install path.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace scarecrow_gui
{
    public static class util
    {


        public static bool is_scarecrow_agent_process_running()
        {
            // The name is matched without the ".exe" extension, and any number of matches above
            // zero counts as running.
            var proc = Process.GetProcessesByName("scarecrow_agent");
            if (proc.Length == 0)
            {
                return false;
            }

            return true;
        }


        public static async Task<bool> is_scarecrow_agent_responding_to_ping()
        {
            if (await Ipc_handler.send_scarecrow_agent_ping() == true)
            {
                return true;
            }
            
            return false;
        }


        public static bool launch_scarecrow_agent()
        {
            const string agent_path = @"C:\Program Files\TelvoVik\scarecrow_agent.exe";
            // Start returns null when no new process is started, and false is returned then; a
            // missing file throws instead.
            Process agent = Process.Start(agent_path);
            
            if (agent == null)
            {
                return false;
            }

            return true;
        }
     }
}
