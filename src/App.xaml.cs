using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace Client.Modern;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private const int SW_RESTORE = 9;
    private Mutex? _mutex;
    private Window? m_window;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        LogStartup("App Constructor: Start");
        try 
        {
            this.InitializeComponent();
            LogStartup("App Constructor: InitializeComponent finished");
        }
        catch (Exception ex)
        {
            LogStartup($"App Constructor: InitializeComponent FAILED: {ex.Message}");
            throw;
        }
        this.UnhandledException += App_UnhandledException;
        LogStartup("App Constructor: End");
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        LogStartup($"Unhandled Crash: {e.Message}\nStack: {e.Exception.StackTrace}");
        // Marking it handled keeps the process running; only the message and stack reach the log.
        e.Handled = true;
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        LogStartup("OnLaunched: Start");

        // Check if instance exists
        _mutex = new Mutex(true, "SS Client Agent", out bool isFirstInstance);
        IntPtr existingWindow = FindWindow(null, "SS Client Agent");
        // Matches a top-level window by exact title, including hidden ones; the mutex also catches
        // an instance that has no window yet.
        if (existingWindow != IntPtr.Zero || !isFirstInstance)
        {
            ShowWindow(existingWindow, SW_RESTORE);
            SetForegroundWindow(existingWindow);
            LogStartup("Existing window found. Silent exit.");
            // Kill ends the process at once, skipping normal shutdown, so the return below is not
            // reached.
            Process.GetCurrentProcess().Kill();
            return;
        }

        try
        {
            LogStartup("Creating MainWindow...");
            m_window = new MainWindow();

            // Autostart logic
            bool isAutostart = Environment.GetCommandLineArgs().Any(arg => arg.Equals("--autostart", StringComparison.OrdinalIgnoreCase));
            var settings = ClientSettings.Load();
            // Counts as configured only with a non-empty token and first run already done.
            bool isConfigured = !string.IsNullOrEmpty(settings.AuthToken) && !settings.IsFirstRun;
            
            LogStartup("Activating MainWindow...");
            // The window is activated even when it is hidden next, so it exists for FindWindow and
            // a later start can restore it.
            m_window.Activate();
            LogStartup("MainWindow Activation call finished.");
            
            if (isAutostart || isConfigured)
            {
                LogStartup("Hiding window immediately for autostart/configured state");
                ShowWindow(WindowNative.GetWindowHandle(m_window), 0); // SW_HIDE
            }
        }
        catch (Exception ex)
        {
            LogStartup($"Launch Error: {ex.Message}\nStack: {ex.StackTrace}");
            Exit(); // Without a window the app could not be reached
        }
    }

    private void LogStartup(string message)
    {
        try
        {
            // Each line gets a time-only stamp, such as "[14:03:27] OnLaunched: Start", and write
            // failures are swallowed so logging never stops startup.
            System.IO.File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "startup_debug.txt"), $"[{DateTime.Now:HH:mm:ss}] {message}\n");
        }
        catch { /* Ignore logging errors */ }
    }
}
