using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;

using Scarecrow;
using System.Diagnostics;
using System.IO;

namespace scarecrow_agent
{
    [SupportedOSPlatform("windows")]
    public class Process_manager
    {
        private Dictionary<int, string> scarecrow_processes;
        public Process_manager()
        {
            scarecrow_processes = new Dictionary<int, string>();
        }

        ~Process_manager()
        {
            stop_all_processes();
        }

        public int start_new_process(string process_name)
        {
            Scarecrow_agent.my_scarecrow.LogOutput(this, "Starting new process: "+process_name, LogLevelType.Information);
            int rc = 0;
            using Process process = new Process();


            if (check_process_already_running(process_name))
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Process_manager: process with name {process_name} already running", LogLevelType.Debug);
                return 0;
            }


            string process_root = AppDomain.CurrentDomain.BaseDirectory;
            string new_path = $"{process_root}\\fake_processess";

            if (!System.IO.Directory.Exists(new_path))
            {
                System.IO.Directory.CreateDirectory(new_path);
            }

            string new_location = $"{process_root}\\\\fake_processess\\{process_name}.exe";

            Scarecrow_agent.my_scarecrow.LogOutput(this, "creating exe for process @ " + new_location, LogLevelType.Debug);
            extract_resource("scarecrow_agent.Resources.scarecrow_process.exe", new_location);

            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = new_location;
                process.StartInfo.CreateNoWindow = true;

                process.Start();
                rc = process.Id;

                Scarecrow_agent.my_scarecrow.LogOutput(this, $"New process Started: {rc} | {process_name}.exe", LogLevelType.Debug);
                scarecrow_processes.Add(rc, process_name );
            }
            catch (Exception e)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Problem starting new process {process_name}, {e}", LogLevelType.Error);
            }

            return rc;
        }


        public bool stop_process(int process_id)
        {
            try
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Stopping process with ID: {process_id}", LogLevelType.Debug);
                if (scarecrow_processes.ContainsKey(process_id))
                {
                    string process_path = AppDomain.CurrentDomain.BaseDirectory + "\\fake_processess\\" + scarecrow_processes[process_id] +".exe";

                    Process process_to_kill = System.Diagnostics.Process.GetProcessById(process_id);
                    process_to_kill.Kill();
                    process_to_kill.WaitForExit();


                    

                    Scarecrow_agent.my_scarecrow.LogOutput(this, $"Deleting {process_path} file", LogLevelType.Debug);
                     File.Delete(process_path);
                    scarecrow_processes.Remove(process_id );
                    Scarecrow_agent.my_scarecrow.LogOutput(this, $"process killed: {process_id} | {process_path}", LogLevelType.Debug);
                }
                else
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, $"Tried to kill process {process_id}, but it didnt exist in scarecrow dict", LogLevelType.Error);
                    return false;
                }
            }
            catch (Exception e)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Unable to kill process with id {process_id}, err {e}", LogLevelType.Error);
            }

            return true;
        }

        public bool stop_all_processes()
        {
            Scarecrow_agent.my_scarecrow.LogOutput(this,"Stopping all processes", LogLevelType.Information);
            foreach (KeyValuePair<int, string> entry in scarecrow_processes.ToList())
            {
                stop_process(entry.Key);
            }
            scarecrow_processes.Clear();
            return true;
        }

        public List<string> get_running_process_names()
        {
            List<string> process_names = new List<string>();
            foreach (KeyValuePair<int, string> entry in scarecrow_processes)
            {
                process_names.Add(entry.Value);
            }
            return process_names;
        }

        private bool check_process_already_running(string process_name)
        {
            Process[] processes = Process.GetProcessesByName(process_name);
            if (processes.Length == 0)
                return false;
            return true;
        }


        private bool extract_resource(string resource, string path)
        {
            try
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this,"Extracting process template resource to "+path, LogLevelType.Debug);
                if (Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) != null)
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, "Writting resource to  "+path, LogLevelType.Debug);
                    Stream resStream = this.GetType().Assembly.GetManifestResourceStream(resource);
                    Byte[] buffer = new Byte[resStream.Length];
                    resStream.Read(buffer, 0, buffer.Length);
                    File.WriteAllBytes(path, buffer);
                    return true;
                }

                Scarecrow_agent.my_scarecrow.LogOutput(this,"Unable to find resource "+resource, LogLevelType.Error);
                return false;
            }
            catch (Exception e)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"unable to extract scary process resource: {e}", LogLevelType.Error);
                return false;
            }
        }

    }
}
