/*
 * Fills the license page when it loads. page_loaded first pings the agent through Ipc_handler on a
 * background thread and stores the result in IS_AGENT_CONNECTED. It then starts four setters, each
 * of which queries one license value and writes it into its text block only when that flag is
 * true.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace scarecrow_gui
{
	public sealed partial class license_page : Page
	{
		public bool IS_AGENT_CONNECTED = false;
		public license_page()
		{
			this.InitializeComponent();
			this.Loaded += page_loaded;
		}

		/// <summary>
		/// The ping is awaited so the flag is set before the setters read it. The setters are
		/// started without await, and their results are discarded.
		/// </summary>
		private async void page_loaded(object sender, RoutedEventArgs e) {
			await check_if_agent_connected();
			set_license_level();
			set_license_type();
			set_issued_to();
			set_license_key();

		}

		/// <summary>
		/// "PRO" shows green, "FREE" red, and any other reply, including "unknown" after a failure,
		/// shows "unknown" in red. When not connected, the text block keeps its XAML content. It
		/// returns false on every path, as do the other setters.
		/// </summary>
		private async Task<bool> set_license_level() {
			if (IS_AGENT_CONNECTED) {
				var license_level = await Ipc_handler.send_get_license_level();
				if (license_level == "PRO") {
					textblock_license_level.Text = "PRO";
					var my_brush = new SolidColorBrush(Colors.Green);
					textblock_license_level.Foreground = my_brush;
				} else if (license_level == "FREE") {
					textblock_license_level.Text = "FREE";
					var my_brush = new SolidColorBrush(Colors.Red);
					textblock_license_level.Foreground = my_brush;
				} else {
					textblock_license_level.Text = "unknown";
					var my_brush = new SolidColorBrush(Colors.Red);
					textblock_license_level.Foreground = my_brush;
				}
			}
			return false;
		}
		private async Task<bool> set_license_type() {
			if (IS_AGENT_CONNECTED) {
				var license_type = await Ipc_handler.send_get_license_type();
				textblock_license_type.Text = license_type;
			}
			return false;
		}
		private async Task<bool> set_issued_to() {
			if (IS_AGENT_CONNECTED) {
				var issued_to = await Ipc_handler.send_get_license_issued_to();
				textblock_issued_to.Text = issued_to;
			}
			return false;
		}
		private async Task<bool> set_license_key() {
			if (IS_AGENT_CONNECTED) {
				var license_key = await Ipc_handler.send_get_license_key();
				textblock_license_key.Text = license_key;
			}
			return false;
		}
		/// <summary>
		/// Task.Run moves the ping, whose pipe connect can block for up to 2 s, onto a thread-pool
		/// thread. After the await, code resumes on the page's context, where the flag is written;
		/// every load overwrites it.
		/// </summary>
		private async Task<bool> check_if_agent_connected() {
			var is_agent_responding = false;
			await Task.Run(async () => {
				is_agent_responding = await Ipc_handler.send_scarecrow_agent_ping();
			});
			if (is_agent_responding) {
				IS_AGENT_CONNECTED = true;
				return true;
			} else {
				IS_AGENT_CONNECTED = false;
				return false;
			}

		}
	}
}
