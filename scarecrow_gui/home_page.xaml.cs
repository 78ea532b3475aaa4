/*
 * Home page that shows whether a background agent process is reachable over IPC, and lets the user
 * switch the agent's feature on or off through it. On load it starts a polling loop that keeps the
 * shared IS_AGENT_CONNECTED flag and the status text in step with the agent. When the flag goes
 * from false to true, the loop refreshes the toggle, version and license text from the agent. If
 * the agent process is not found on load, the page tries to start it with elevation. Turning the
 * toggle on or off sends a request, shows a progress ring while it waits, and then fills or clears
 * two observable lists of process names and registry keys.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;



namespace scarecrow_gui
{

    
    public sealed partial class home_page : Page
    {
        /// <summary>
        /// Written only by the polling loop; the three set_ methods read it to decide whether to
        /// query the agent at all.
        /// </summary>
        public bool IS_AGENT_CONNECTED = false;



        /// <summary>
        /// ObservableCollection raises change notifications, so any control bound to these
        /// collections updates as items are added or cleared.
        /// </summary>
        public ObservableCollection<Scary_process> scary_running_processes = new ObservableCollection<Scary_process>();
        public ObservableCollection<Scary_registry> scary_running_registry = new ObservableCollection<Scary_registry>();


        public home_page()
        {
            InitializeComponent();

            // The work is deferred to Loaded so that the named controls used below exist when it
            // runs.
            Loaded += home_page_loaded;
        }

        /// <summary>
        /// The poll is not awaited, so its loop keeps running alongside the rest of this handler.
        /// On a fresh page the flag cannot yet be true when the three set_ calls run, because the
        /// poll sets it only after a ping returns. So these calls fall through to their
        /// disconnected branches, and the poll's reconnect branch performs the real refresh later.
        /// </summary>
        private async void home_page_loaded(object sender, RoutedEventArgs e)
        {

            // Asynchronously check if the agent is connected
            poll_agent_check_if_connected();

            set_enabled_disabled_switch();
            set_version_number();
            set_license_level();

            // The poll has already written "Not Running" when the process is absent, so
            // "Launching..." set here replaces it until the next poll tick, up to 10 seconds
            // later.
            check_that_background_agent_is_running();
        }


      
        private async void check_that_background_agent_is_running()
        {
            bool isAgentRunning = util.is_scarecrow_agent_process_running();
            string agentPath = @"C:\Program Files\TelvoVik\scarecrow_agent.exe";

            if (!isAgentRunning)
            {

               
                Trace.WriteLine("Background agent not running, attempting to start "+ agentPath, "GUI (info)");
                textblock_is_agent_connected.Text = "Launching...";

                // This await returns only when the launched process exits. Because this method is
                // async void and not awaited, that wait does not hold up the page.
                await RunApplicationWithElevatedPermissionAsync(agentPath);
               
            }
            else
            {
                Trace.WriteLine("Background agent check - its already running. Good", "GUI (info)");
            }

           
        }


        /// <summary>
        /// UseShellExecute must be true for the "runas" verb to take effect. If the elevation
        /// prompt is declined or the file cannot be started, Start throws and the catch only logs
        /// the message.
        /// </summary>
        public static async Task RunApplicationWithElevatedPermissionAsync(string exePath)
        {
            try
            {
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Verb = "runas", // This instructs Windows to run the process as an administrator
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                using (Process process = new Process())
                {
                    process.StartInfo = processStartInfo;
                    process.Start();

                    // WaitForExit blocks, so it runs on a thread-pool thread to keep the UI thread
                    // free. The using block disposes the Process only after the exit is seen.
                    await Task.Run(() => process.WaitForExit());
                }
            }
            catch (Exception ex)
            {
                // Handle the exception, e.g., if the user denies the elevation request
                Trace.WriteLine("Error launching process elevated: " + ex.Message);
            }
        }




        // Ask the agent for the list of currently running scary processes and registry entries
        // and add them to the lists that are shown on the page
        private async void update_list_boxes()
        {
            // Items are appended to whatever the collections already hold; they are emptied only
            // in the off branch of the toggle handler.
            foreach (string process_name in await Ipc_handler.send_get_scary_processes())
            {
                Scary_process s = new Scary_process(process_name);
                scary_running_processes.Add(s);
            }

            foreach (string registry_key in await Ipc_handler.send_get_scary_registry())
            {
                Scary_registry s = new Scary_registry(registry_key);
                scary_running_registry.Add(s);
            }

        }

        private async Task set_enabled_disabled_switch()
        {

            // When disconnected, the switch is forced off without asking the agent.
            if (IS_AGENT_CONNECTED == true)
            {
                // Ask Agent to see if its on or not, then flip the right switch
                if (await Ipc_handler.send_scarecrow_is_running())
                {
                    Trace.WriteLine(" Scarecrow is on, so enabling toggle switch", "GUI (info)");
                    enable_toggle_button.IsOn = true;
                }
                else
                {
                    Trace.WriteLine(" Scarecrow is off, so disabling toggle switch", "GUI (info)");
                    enable_toggle_button.IsOn = false;
                }
            }
            else
            {
                enable_toggle_button.IsOn = false;
            }
            
        }

        private async Task set_version_number()
        {
            if (IS_AGENT_CONNECTED == true)
            {
                string version = await Ipc_handler.send_get_scarecrow_version();
                Trace.WriteLine(" Setting scarecrow version to "+ version, "GUI (info)");
                textblock_scarecrow_version.Text = version;

                // Any reply other than the exact string "unknown" turns the text green; nothing
                // here sets it back to another color.
                if(version != "unknown")
                {
                    // lets turn it ggreen'
                    SolidColorBrush greenBrush = new SolidColorBrush(Microsoft.UI.Colors.Green);

                    // Apply the SolidColorBrush to the Foreground property
                    textblock_scarecrow_version.Foreground = greenBrush;
                }
                
            }
                
        }
        private async Task set_license_level()
        {
            if (IS_AGENT_CONNECTED == true)
            {
                string license_level = await Ipc_handler.send_get_license_level();
                Trace.WriteLine(" Setting scarecrow license level to " + license_level, "GUI (info)");
               
                // The comparisons are exact and case-sensitive, so a reply such as "pro" falls to
                // the last branch and is shown unchanged.
                if(license_level == "PRO")
                {
                    textblock_license_level.Text = "PRO (Fully unlocked)";
                    // lets turn it ggreen'
                    SolidColorBrush greenBrush = new SolidColorBrush(Microsoft.UI.Colors.Green);
                    textblock_license_level.Foreground = greenBrush;
                }
                else if(license_level == "FREE")
                {
                    textblock_license_level.Text = "FREE (Limited functionality. Visit vendor-site.example to unlock the full version)";
                }
                else
                {
                    textblock_license_level.Text = license_level;
                }
            }
               

        }

   


        /// <summary>
        /// Both branches follow the same pattern: show the ring, send the request on a thread pool
        /// thread and discard its result, then hide the ring and update the lists and expanders.
        /// </summary>
        private async void ToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggleSwitch = sender as ToggleSwitch;
            if (toggleSwitch != null)
            {
                if (toggleSwitch.IsOn)
                {
                    Trace.WriteLine(" Scarecrow Toggle: ON", "GUI (info)");
                    enabled_toggle_progressring.IsActive = true;
                    enabled_toggle_progressring.Visibility = Visibility.Visible;
                    await Task.Run(async () =>
                    {
                        return await Ipc_handler.send_scarecrow_turn_on();
                    });

                    enabled_toggle_progressring.IsActive = false;
                    enabled_toggle_progressring.Visibility = Visibility.Collapsed;

                    // update_list_boxes is not awaited, so the expanders open while the lists may
                    // still be filling from the agent.
                    update_list_boxes();
                    expander_scary_processes.IsExpanded = true;
                    expander_scary_processes.Header = "Scary Processes (on)";
                    expander_scary_registry.IsExpanded = true;
                    expander_scary_registry.Header = "Scary Registry Entries (on)";

                }
                else
                {
                    Trace.WriteLine(" Scarecrow Toggle: OFF", "GUI (info)");

                    enabled_toggle_progressring.IsActive = true;
                    enabled_toggle_progressring.Visibility = Visibility.Visible;
                    await Task.Run(async () =>
                    {
                        return await Ipc_handler.send_scarecrow_turn_off();
                    });

                    enabled_toggle_progressring.IsActive = false;
                    enabled_toggle_progressring.Visibility = Visibility.Collapsed;

                    // Remove the list contents and turn down the expander control
                    scary_running_processes.Clear();
                    scary_running_registry.Clear();
                    expander_scary_processes.IsExpanded = false;
                    expander_scary_processes.Header = "Scary Processes (off)";
                    expander_scary_registry.IsExpanded = false;
                    expander_scary_registry.Header = "Scary Registry Entries (off)";
                }
            }
        }



        // Check every 10 seconds whether the agent is running and answering on the ipc pipe,
        // and update the page when the connection comes back or goes away
        private async Task poll_agent_check_if_connected()
        {
            // The loop has no exit condition. Each pass decides responsiveness fresh and compares
            // it with the flag to detect a change of state.
            while (true)
            {
                bool is_agent_responding = false;

                // The ping is attempted only when the agent process is found; otherwise the agent
                // is counted as not responding without any IPC call.
                if(util.is_scarecrow_agent_process_running())
                {
                    // Target process is running, do it!
                    await Task.Run(async () =>
                    {
                        is_agent_responding = await Ipc_handler.send_scarecrow_agent_ping();
                    });
                }
                else
                {
                    Trace.WriteLine("Scarecrow background agent not running", "GUI (info)");
                    is_agent_responding = false;
                }

                if(is_agent_responding)
                {
                    // The switch is re-enabled and toggle, version and license are re-read only on
                    // the false-to-true change, not on every successful ping.
                    if(IS_AGENT_CONNECTED == false)
                    {
                        Trace.WriteLine("Agent connection has come back online", "GUI (info)");
                        IS_AGENT_CONNECTED = true;
                        enable_toggle_button.IsEnabled = true;

                        await set_enabled_disabled_switch();
                        await set_version_number();
                        await set_license_level();
                    }

                    // flag that we are indeed connected
                    IS_AGENT_CONNECTED = true;

                    // Update UI Accordingly
                    textblock_is_agent_connected.Text = "Running";
                    SolidColorBrush greenBrush = new SolidColorBrush(Microsoft.UI.Colors.Green);
                    textblock_is_agent_connected.Foreground = greenBrush;
                }
                else
                {
                    // On the true-to-false change the switch is turned off and disabled, so the
                    // user cannot toggle while the agent is unreachable.
                    if (IS_AGENT_CONNECTED == true)
                    {
                        Trace.WriteLine("Agent connection has gone offline", "GUI (info)");
                        IS_AGENT_CONNECTED = false;
                        enable_toggle_button.IsOn = false;
                        enable_toggle_button.IsEnabled = false;
                    }
                    IS_AGENT_CONNECTED = false;
                    textblock_is_agent_connected.Text = "Not Running (Known bug, try running 'scarecrow_agent.exe' manually)";
                    SolidColorBrush redBrush = new SolidColorBrush(Microsoft.UI.Colors.Red);
                    textblock_is_agent_connected.Foreground = redBrush;
                }

                // With a 10000 ms delay, a change in the agent's state shows up about 10 seconds
                // later, plus the time the ping takes.
                await Task.Delay(10000);
            }

        }


 
    }
}
