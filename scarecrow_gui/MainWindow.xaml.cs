/*
 * Hosts the app's navigation shell: a NavigationView whose menu item tags hold page type names,
 * and a Frame that shows the chosen page. Clicks and selection changes turn the tag into a Type
 * and go through NavView_Navigate, which skips a null type or the page already shown. After each
 * navigation, On_Navigated brings the back button and the highlighted item in line with the frame.
 * The constructor opens a timestamped trace log file under the user's roaming app data. The exit
 * item instead asks for confirmation, tells the agent over IPC to stop, and kills this process.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Windows.Graphics;
using WinRT;

namespace scarecrow_gui
{

    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            // sets the trace log to appData, used to log all debug output from GUI
            string exe_log_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Cyber Scarecrow\scarecrow_gui.log";
            // CreateDirectory builds the whole folder path and does nothing if it already exists,
            // so the listener below can open its file on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(exe_log_path));

            this.InitializeComponent();
            this.AppWindow.Resize(new SizeInt32(1700, 1500));

            TextWriterTraceListener log = new TextWriterTraceListener(exe_log_path);
            log.TraceOutputOptions = TraceOptions.Timestamp;
            Trace.Listeners.Add(log);
            // AutoFlush writes each trace line to the file at once, so entries are kept even when
            // the process is killed, as DisplayConfirmExit does.
            Trace.AutoFlush = true;
            // end trace log settings

            Refresh_tracks();
        }


        private double NavViewCompactModeThresholdWidth
        {
            get
            {
                return NavView.CompactModeThresholdWidth;
            }
        }


        private void ContentFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Rethrowing turns any failed page load into an unhandled exception that names the
            // page type.
            throw new Exception("Failed to load Page " + e.SourcePageType.FullName);
        }


        private void NavView_Loaded(object sender, RoutedEventArgs e)
        {
            // From here on, every frame navigation, including the first one to the home page
            // below, runs On_Navigated.
            ContentFrame.Navigated += new NavigatedEventHandler(this.On_Navigated);

            // set the initial SelectedItem 
            NavView.SelectedItem = NavView.MenuItems[0];
            // If setting SelectedItem has already navigated to the home page through
            // SelectionChanged, this call does nothing, because NavView_Navigate skips the page
            // already shown.
            NavView_Navigate(typeof(scarecrow_gui.home_page), new EntranceNavigationTransitionInfo());
        }


        private async void DisplayConfirmExit()
        {
            ContentDialog exit_dialog = new ContentDialog
            {
                Title = "Shutdown Scarecrow",
                Content = "This action halts the background scarecrow agent, and completly shuts it down. Continue?",
                PrimaryButtonText = "Yes",
                CloseButtonText = "No"
            };

            if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 8))
            {
                // The dialog needs the XamlRoot of an element in this window to know where to
                // appear; it is set only when version 8 of the contract is present.
                exit_dialog.XamlRoot = NavView.XamlRoot;
            }

            ContentDialogResult result = await exit_dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                Trace.WriteLine("Sending agent exit command, and closing");
                Ipc_handler.send_exit();
                // The agent is told to exit first, then this process ends at once and skips normal
                // window shutdown.
                Process.GetCurrentProcess().Kill();
            }
        }


        private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {

            if (args.IsSettingsInvoked == true)
            {
                NavView_Navigate(typeof(settings_page), args.RecommendedNavigationTransitionInfo);

            } else if (args.InvokedItemContainer != null)
            {
                if (args.InvokedItemContainer.Tag.ToString() == "exit")
                {
                    // DisplayConfirmExit is async void and not awaited, so this method goes on
                    // while the dialog is open. Type.GetType("exit") then finds no type and
                    // returns null, and the current page stays in place.
                    DisplayConfirmExit();
                }

                // Tags must hold full type names for GetType to find the page; an unknown name
                // gives null and no navigation.
                Type navPageType = Type.GetType(args.InvokedItemContainer.Tag.ToString());
                NavView_Navigate(navPageType, args.RecommendedNavigationTransitionInfo);
            }

        }


        private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            if (args.IsSettingsSelected == true)
            {
                NavView_Navigate(typeof(settings_page), args.RecommendedNavigationTransitionInfo);
            } else if (args.SelectedItemContainer != null)
            {
                Type navPageType = Type.GetType(args.SelectedItemContainer.Tag.ToString());
                NavView_Navigate(navPageType, args.RecommendedNavigationTransitionInfo);
            }

        }


        private void NavView_Navigate(Type navPageType, NavigationTransitionInfo transitionInfo)
        {

            Type preNavPageType = ContentFrame.CurrentSourcePageType;
            // Choosing the item for the page already shown gives equal types, so no duplicate
            // entry is pushed on the back stack.
            if (navPageType is not null && !Object.Equals(preNavPageType, navPageType))
            {
                ContentFrame.Navigate(navPageType, null, transitionInfo);
            }
        }


        private void NavView_BackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args)
        {
            TryGoBack();
        }


        private bool TryGoBack()
        {

            if (!ContentFrame.CanGoBack)
                return false;

            // While the pane is open in Compact or Minimal mode, back is refused rather than
            // navigating behind the open pane.
            if (NavView.IsPaneOpen &&
               (NavView.DisplayMode == NavigationViewDisplayMode.Compact ||
                NavView.DisplayMode == NavigationViewDisplayMode.Minimal))
                return false;

            ContentFrame.GoBack();
            return true;
        }


        private void On_Navigated(object sender, NavigationEventArgs e)
        {
            NavView.IsBackEnabled = ContentFrame.CanGoBack;

            if (ContentFrame.SourcePageType == typeof(settings_page))
            {
                NavView.SelectedItem = NavView.SettingsItem;
            }
            else if (ContentFrame.SourcePageType != null)
            {
                // First throws if no menu item's tag equals the page's full name, so every page
                // other than settings needs a matching tag.
                NavView.SelectedItem = NavView.MenuItems
                .OfType<NavigationViewItem>()
                .First(i => i.Tag.Equals(ContentFrame.SourcePageType.FullName));
            }
        }
    }


}
