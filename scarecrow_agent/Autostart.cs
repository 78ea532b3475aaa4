/*
 * Turns the agent's start-at-logon behaviour on or off in two places: an "autostart" value under
 * the machine-wide SOFTWARE\Scarecrow registry key, and a Task Scheduler task named "TelvoVik"
 * that runs the agent executable at the highest run level when a user logs on. The enable and
 * disable entry points change the registry first, then create or delete the task, and report
 * success from the task step alone. The existence checks search all tasks by name, so the schedule
 * wrappers can skip work that is already done. A separate cleanup removes a task registered under
 * the name "Scarecrow Autostart".
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.Linq;

namespace scarecrow_agent
{
    public static class Autostart
    {
        public static Boolean enable_auto_start()
        {
            // The registry result is ignored here, so true or false comes only from create_task,
            // which registers the task without first checking whether it already exists.
            autostart_registry_on();
            if (create_task())
                return true;
            return false;
        }

        public static Boolean disable_auto_start()
        {
            autostart_registry_off();
            if (delete_task())
                return true;
            return false;
        }


        public static Boolean autostart_registry_on()
        {
            // The key is opened writable. The value is overwritten only when an "autostart" entry
            // is already present, so this method never creates a new value.
            var new_main_software_key =
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Scarecrow", true);
            if (new_main_software_key.GetValueNames().Contains("autostart"))
            {
                Trace.WriteLine("Autostart: Setting registry autostart to 1 - ON", "Agent (info)");
                new_main_software_key.SetValue("autostart", 1);
                return true;
            }
            else
            {
                Trace.WriteLine("Autostart: Unable to find the scarecrow autostart registry entry", "error");
                return false;
            }
        }

        /// <summary>
        /// Does the same as autostart_registry_on but writes 0, and it returns nothing, so callers
        /// can't tell whether the entry was found.
        /// </summary>
        public static void autostart_registry_off()
        {
            var new_main_software_key =
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Scarecrow", true);
            if (new_main_software_key.GetValueNames().Contains("autostart"))
            {
                Trace.WriteLine("Autostart: Setting registry autostart to 0 - OFF", "Agent (info)");
                new_main_software_key.SetValue("autostart", 0);
            }
            else
            {
                Trace.WriteLine("Autostart: Unable to find the scarecrow autostart registry entry", "error");
            }
        }


        public static Boolean create_autostart_schedule_task()
        {
            // When a task with the name is found, this logs and returns true without registering
            // again, so the existing task's settings stay as they are.
            if (!does_startup_task_exists())
            {
                if (create_task())
                {
                    Trace.WriteLine("Autostart: AutoStartup of scarecrow schedule tasked created", "Agent (info)");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Autostart: Tried to enable autostart schedule task, but there was a problem.", "error");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("Autostart: AutoStartup of scarecrow scheduled task **already** enabled", "Agent (info)");
                return true;
            }
        }

        public static Boolean delete_autostart_schedule_task()
        {
            // Returns true after a deletion and also when no task is found. It returns false only
            // when delete_task caught an exception.
            if (does_startup_task_exists())
            {
                if (delete_task())
                {
                    Trace.WriteLine("Autostart: AutoStartup scheduled task deleted", "Agent (info)");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Autostart: Tried to delete autostartup scheduled task, but there was a problem..", "error");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("Autostart: AutoStartup scheduled task disabled (Couldnt find it)", "Agent (info)");
                return true;
            }
        }


        /**
         * Checks to see if the scarecrow startup Scheduled task exists on the system or not.
         */
        public static Boolean does_startup_task_exists()
        {
            TaskService ts = new TaskService();

            // Any stops at the first task whose Name exactly equals the string, using
            // case-sensitive ordinal comparison.
            var task = ts.RootFolder.AllTasks.Any(t => t.Name == "TelvoVik");
            if (task == true)
            {
                return true;
            }
            return false;
        }

        private static Boolean create_task()
        {
            try
            {
                // The definition sets the highest run level and lets the task start and keep
                // running on battery power. It has one logon trigger and one action that launches
                // the agent from its install folder.
                TaskDefinition td = TaskService.Instance.NewTask();
                td.RegistrationInfo.Author = "agent-vendor.example";
                td.RegistrationInfo.Description = "Automatically runs telvovik on startup";
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;

                // A logon trigger with no user set fires when any user logs on.
                LogonTrigger lt = new LogonTrigger();
                td.Triggers.Add(lt);

                ExecAction ea = new ExecAction();

                ea.Path = "C:\\Program Files\\TelvoVik\\scarecrow_agent.exe";
                ea.WorkingDirectory = "C:\\Program Files\\TelvoVik";

                td.Actions.Add(ea);

                // The task is registered in the root folder under the name the existence checks
                // search for. An exception from building or registering the definition is caught
                // below and returned as false.
                TaskService.Instance.RootFolder.RegisterTaskDefinition("TelvoVik", td);
                Trace.WriteLine("Autostart: Scarecrow auto start task created sucessfully", "Agent (info)");
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Autostart: Probelm creating scarecrow auto start task:: " + e, "error");
                return false;
            }
        }

        private static Boolean delete_task()
        {
            TaskService ts = new TaskService();

            // The task is checked for first, so a missing task returns true instead of reaching
            // DeleteTask.
            var task = ts.RootFolder.AllTasks.Any(t => t.Name == "TelvoVik");
            if (task == true)
            {
                try
                {
                    TaskService.Instance.RootFolder.DeleteTask("TelvoVik", true);
                    Trace.WriteLine("Autostart: TelvoVik start task sucessfully deleted", "Agent (info)");
                    return true;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Autostart: Issue deleting scarecrow auto startup task: " + e, "error");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("Autostart: Tried to delete scarecrow auto start task, but it didnt exist.", "Agent (info)");
                return true;
            }
        }


        /// <summary>
        /// Removes a task named "Scarecrow Autostart" if one is found. A failure is only logged,
        /// and the caller gets no result.
        /// </summary>
        public static void cleanup_old_scarecrow_autostart_task()
        {
            TaskService ts = new TaskService();

            var task = ts.RootFolder.AllTasks.Any(t => t.Name == "Scarecrow Autostart");
            if (task == true)
            {
                try
                {
                    TaskService.Instance.RootFolder.DeleteTask("Scarecrow Autostart", true);
                    Trace.WriteLine("Autostart: old telvovik startup task found, and its now deleted", "Agent (info)");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Autostart: Old telvovik startup task found, but there was a problem deleting it: " + e, "error");
                }
            }
        }
    }

}
