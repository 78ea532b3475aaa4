using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Threading.Tasks;

namespace scarecrow_gui
{
    public sealed partial class settings_page : Page
    {
        // we don't want the setting checkbox  to work if it
        // doesn't have a running agent to interact with.
        public bool IS_AGENT_CONNECTED;

        public settings_page()
        {
            
            // default the connection state to false during startup
            IS_AGENT_CONNECTED = false;
            this.InitializeComponent();
            
            this.Loaded += page_loaded;
        }


        // the checked/unchecked events fire even on startup, which we don't want,
        // so we will check the ipc straming status here and on checkbox location events
        // instead of the page constructor.
        private async void page_loaded(object sender, RoutedEventArgs e)
        {
            // The ping must finish first so IS_AGENT_CONNECTED is current before the checkbox
            // state is set, because setting IsChecked raises Checked or Unchecked, whose handlers
            // read that flag.
            await check_if_agent_connected();
            // If this changes IsChecked, the matching handler runs and, while connected, sends the
            // agent the state it just reported.
            set_autostart_enabled_switch_to_current_status();
        }


        private async void checkbox_autorun_on_startup_Checked(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("autorun checkbox checked, setting autostart on", "GUI(info)");
            // While disconnected, the change stays on the checkbox only and nothing is sent or
            // retried.
            if (IS_AGENT_CONNECTED)
            {
                Ipc_handler.send_scarecrow_autostart_turn_on();
            }
        }


        private void checkbox_autorun_on_startup_Unchecked(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("autorun checkbox unchecked, setting autostart off", "GUI(info)");
            if (IS_AGENT_CONNECTED)
            {
                Ipc_handler.send_scarecrow_autostart_turn_off();
            }
        }


        private async Task<bool> check_if_agent_connected()
        {
            bool is_agent_responding = false;
            // we are using an asyncronous function since we don't want to block the UI thread in case
            // it takes a while to respond. 
            await Task.Run(async () =>
            {
                is_agent_responding = await Ipc_handler.send_scarecrow_agent_ping();
                
            });

            // When called from the UI thread, execution returns to it after the await, so the
            // checkbox can be set here. The flag and IsEnabled change together.
            if (is_agent_responding == true)
            {
                IS_AGENT_CONNECTED = true;
                checkbox_autorun_on_startup.IsEnabled = true;
            } else
            {
                IS_AGENT_CONNECTED = false;
                checkbox_autorun_on_startup.IsEnabled = false;
            }

            return is_agent_responding;
        }


        private async Task<bool> set_autostart_enabled_switch_to_current_status()
        {

            if (await Ipc_handler.send_scarecrow_is_autostart_enabled())
            {
                checkbox_autorun_on_startup.IsChecked = true;
            } else
            {
                checkbox_autorun_on_startup.IsChecked = false;
            }
            return false;
        }
    }
}
