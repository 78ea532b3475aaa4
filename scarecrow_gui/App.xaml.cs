using Microsoft.UI.Xaml;

namespace scarecrow_gui;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// MainWindows handle initialized here
    /// </summary>
    public Window? m_window;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Loads the resources declared in App.xaml; windows created later rely on them.
        this.InitializeComponent();
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // The field keeps the main window reachable from App after launch, and a new window is
        // created on every launch.
        m_window = new MainWindow();
        // The window stays hidden until it is activated.
        m_window.Activate();
    }
}
