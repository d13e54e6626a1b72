using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// Puts "Run as ParentGate" in the Windows 11 right-click menu.
///
/// Windows only puts a verb there for a packaged app, so a small MSIX that ships next to the
/// program is registered in place, with its external location pointing back at the ParentGate
/// folder.
/// </summary>
public static class MenuRegistration
{
    private const string MarkerKey   = @"Software\ParentGate";
    private const string MarkerValue = "MenuPackage";

    /// <summary>
    /// Called once the gate is up and idle. Deliberately late: registering a package has no
    /// business delaying the window.
    /// </summary>
    public static void EnsureRegisteredLater()
    {
        // This is fire-and-forget. Exceptions are caught inside, so a failed registration is only
        // logged and never reaches the caller.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            try { EnsureRegistered(); }
            catch (Exception ex) { Log.Warn("Could not register the right-click menu: " + ex.Message); }
        });
    }

    private static void EnsureRegistered()
    {
        // The new file-explorer context menu exists from Windows 11 (build 22000) on.
        if (Environment.OSVersion.Version.Build < 22000) return;

        // BaseDirectory ends in a separator. It is dropped so the external location is passed as a
        // plain folder path.
        var folder = AppContext.BaseDirectory.TrimEnd('\\');
        var msix   = Path.Combine(folder, "ParentGate.ShellMenu.msix");
        if (!File.Exists(msix)) return;

        // Only when this install's package is missing or has changed, so a normal launch costs a
        // registry read. The stamp is the package's size and write time, so a replaced package
        // is registered again and the external location follows the copy actually running.
        var file = new FileInfo(msix);
        var stamp = $"{file.Length}-{file.LastWriteTimeUtc.Ticks}";

        // The marker lives under the current user, so each Windows user registers once.
        using var markerKey = Registry.CurrentUser.CreateSubKey(MarkerKey)!;
        if (markerKey.GetValue(MarkerValue) as string == stamp) return;

        // Quotes are doubled so the paths survive inside PowerShell single-quoted strings.
        // -ErrorAction Stop turns a failure into a non-zero exit code.
        var add = $"Add-AppxPackage -Path '{msix.Replace("'", "''")}' " +
                  $"-ExternalLocation '{folder.Replace("'", "''")}' -ForceUpdateFromAnyVersion -ErrorAction Stop";

        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + add + "\"")
        {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true,
        })!;

        // stderr is read to the end before waiting. Waiting first could hang if PowerShell fills
        // the pipe.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            // The stamp is written only on success, so a failed attempt is retried on the next
            // launch.
            markerKey.SetValue(MarkerValue, stamp);
            Log.Info("Registered \"Run as ParentGate\" in the Windows 11 right-click menu.");
        }
        else Log.Warn("Registering the right-click menu failed: " + error.Trim());
    }
}
