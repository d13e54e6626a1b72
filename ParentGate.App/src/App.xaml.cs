using System.Diagnostics;
using System.IO;
using System.Windows;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// Starts as the tray icon, or, from a ParentGate shortcut or the right-click verb
/// (<c>--run "program" [--args64 …]</c>), as a request window that sends at once and ends the app
/// when it closes.
/// </summary>
public partial class App : Application
{
    private TrayIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Arguments from a ParentGate shortcut show only the request window. Returning here skips
        // the tray icon and menu registration, and closing that window ends the app.
        if (ParentGateShortcut.Parse(e.Args) is { } run)
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow = new RequestWindow(run.program, false, null, run.args, autoSend: true);
            MainWindow.Show();
            return;
        }

        // The tray has no main window, so the app keeps running until something calls Shutdown
        // explicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _tray = new TrayIcon(
            openRequest: suggestions => new RequestWindow(null, false, suggestions).Show(),
            openCommand: () => new RequestWindow(null, true).Show(),
            openAdmin: OpenParentSettings);
        MenuRegistration.EnsureRegisteredLater();
    }

    /// <summary>The parent's settings come with the service's install; Windows asks for a parent's password.</summary>
    private static void OpenParentSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ParentGate.Settings.exe"))
            {
                UseShellExecute = true, Verb = "runas",
            });
        }
        catch (Exception ex)
        {
            Log.Warn("Could not open the parent settings: " + ex.Message);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon is only created on the tray path, so it is null after a shortcut launch.
        _tray?.Dispose();
        base.OnExit(e);
    }
}
