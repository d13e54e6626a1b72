using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using Ui = System.Windows.Application;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// The kid's tray icon: status ("2 of 3 parent phones online"), "Ask a parent to run a program…",
/// "Check for updates…", and a soft nudge when Windows is about to show a raw admin prompt — that
/// prompt shows the *admin account name* on one of these PCs, which is exactly what a kid shouldn't
/// be told, and pointing them at us is nicer than arguing with the password box.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// One client is shared by every update check. The 10 s timeout and 64 KB buffer cap limit how
    /// long a manifest fetch can hang and how large it can be.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536 };

    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _icon;
    private readonly HashSet<int> _seenConsentPids = new();
    private readonly int _sessionId = Process.GetCurrentProcess().SessionId;
    private readonly DispatcherTimer _statusTimer, _uacTimer, _updateTimer;
    private readonly CandidateTracker _tracker = new();
    private IReadOnlyList<PickItem> _uacGuess = Array.Empty<PickItem>();
    private string? _updateUrl;                  // set when an update is offered — the balloon opens this
    private readonly Action _openRequest;
    private DateTime _suppressUacNudgeUntil = DateTime.MinValue;  // our own Parent settings button triggers a NEW UAC — not the one we're guessing at

    public TrayIcon(Action<IReadOnlyList<PickItem>?> openRequest, Action openCommand, Action openAdmin)
    {
        _openRequest = () => openRequest(null);

        _icon = LoadIcon();
        var menu = new ContextMenuStrip();
        var ask = new ToolStripMenuItem("Ask a parent to run a program…") { Font = new Font(menu.Font, FontStyle.Bold) };
        ask.Click += (_, _) => openRequest(null);
        menu.Items.Add(ask);
        menu.Items.Add("Ask a parent to run a command…", null, (_, _) => openCommand());
        menu.Items.Add("Make a ParentGate shortcut…", null, (_, _) => MakeShortcut());
        menu.Items.Add("My requests…", null, (_, _) => new MyRequestsWindow { Owner = null }.Show());
        menu.Items.Add("Check for updates…", null, (_, _) => _ = CheckForUpdatesAsync(quiet: false));
        menu.Items.Add(new ToolStripSeparator());
        // Opening admin settings raises a UAC prompt of its own, so nudges are muted for the next
        // 60 seconds.
        menu.Items.Add("Parent settings…", null, (_, _) => { _suppressUacNudgeUntil = DateTime.UtcNow.AddSeconds(60); openAdmin(); });

        _notifyIcon = new NotifyIcon { Icon = _icon, Text = "ParentGate", Visible = true, ContextMenuStrip = menu };
        _notifyIcon.DoubleClick += (_, _) => openRequest(null);
        _notifyIcon.BalloonTipClicked += (_, _) =>
        {
            if (_updateUrl is { } url)
            {
                // The URL is cleared before launching, so a later click on an unrelated balloon
                // falls through to the request window.
                _updateUrl = null;
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                return;
            }
            openRequest(_uacGuess);
        };

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _statusTimer.Start();
        // DispatcherTimer first ticks after a full interval, so the first refresh runs now instead
        // of 30 s later.
        _ = RefreshStatusAsync();

        _uacTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _uacTimer.Tick += (_, _) => WatchForUacPrompt();
        _uacTimer.Start();

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _updateTimer.Tick += (_, _) => _ = CheckForUpdatesAsync(quiet: true);
        _updateTimer.Start();
        // Same for updates: without this call the first check would wait 24 hours.
        _ = CheckForUpdatesAsync(quiet: true);
    }

    private async Task CheckForUpdatesAsync(bool quiet)
    {
        string? url = null;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ParentGate");
            url = k?.GetValue("UpdateManifestUrl") as string;
        }
        catch { }

        UpdateInfo? info = null;
        // Info stays null both when no newer version exists and when the fetch or parse fails. A
        // manual check then reports "up to date" either way.
        try { info = await new UpdateCheck(Http.GetByteArrayAsync).CheckAsync(url, Protocol.AppVersion); }
        catch { /* offline / bad manifest — quiet unless they asked */ }

        if (info is not null)
        {
            _updateUrl = info.Url;
            _notifyIcon.BalloonTipTitle = $"ParentGate {info.Version} is available";
            _notifyIcon.BalloonTipText  = (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n") + "Click to open the download page.";
            _notifyIcon.BalloonTipIcon  = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(10000);
        }
        else if (!quiet)
        {
            // A "no update" balloon must not reuse the download URL from an earlier offer.
            _updateUrl = null;
            _notifyIcon.BalloonTipTitle = "ParentGate";
            _notifyIcon.BalloonTipText  = string.IsNullOrWhiteSpace(url) ? "Automatic update checks aren't set up on this PC." : "ParentGate is up to date.";
            _notifyIcon.BalloonTipIcon  = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(5000);
        }
    }

    /// <summary>Pick an app and it gets a "Name (ParentGate)" shortcut. Opening it asks a parent,
    /// or runs straight away where a parent always allows it.</summary>
    private void MakeShortcut()
    {
        var dlg = new AppPickerWindow("apps") { Owner = null, ShowInTaskbar = true, Title = "Make a ParentGate shortcut" };
        if (dlg.ShowDialog() != true || dlg.Chosen is not { } chosen) return;
        try
        {
            var lnk = ParentGateShortcut.Create(chosen.Path, chosen.Args, chosen.Name);
            _notifyIcon.BalloonTipTitle = "Shortcut added";
            _notifyIcon.BalloonTipText  = $"\"{chosen.Name} (ParentGate)\" is on {lnk}. Opening it asks a parent, or runs straight away if a parent always allows it.";
        }
        catch (Exception ex)
        {
            _notifyIcon.BalloonTipTitle = "Couldn't add the shortcut";
            _notifyIcon.BalloonTipText  = ex.Message;
        }
        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        _notifyIcon.ShowBalloonTip(6000);
    }

    private async Task RefreshStatusAsync()
    {
        string text;
        try
        {
            var reply = await GatePipeClient.OneShotAsync(new IpcRequest { Op = "hello" });
            // No phones paired gets its own wording. Otherwise it reads, for example, "2 of 3
            // parent phones online", or "phone" when exactly one is paired.
            text = reply.PhonesPaired == 0
                ? "ParentGate — no parent phone paired yet"
                : $"ParentGate — {reply.PhonesOnline} of {reply.PhonesPaired} parent phone{(reply.PhonesPaired == 1 ? "" : "s")} online";
        }
        catch
        {
            text = "ParentGate — service not running";
        }
        _notifyIcon.Text = text.Length <= 63 ? text : text[..63];   // tooltip is capped at 63 chars
    }

    private void WatchForUacPrompt()
    {
        // If that prompt is the kid's own app, snapshot candidates the moment it appears so the
        // nudge can ask straight away; plain "Need admin rights?" when there's nothing to guess.
        Process[] consents;
        // Enumeration can fail, and this tick is then skipped. The next one comes in 1.5 s.
        try { consents = Process.GetProcessesByName("consent"); }
        catch { return; }
        foreach (var p in consents)
        using (p)
        {
            // Only consent prompts in this user's session count. HashSet.Add returns false for a
            // pid already seen, so each prompt nudges at most once.
            if (p.SessionId != _sessionId || !_seenConsentPids.Add(p.Id)) continue;
            // This is checked after the pid is recorded, so a prompt opened by Parent settings
            // stays seen and never nudges later, even after the 60 s window ends.
            if (DateTime.UtcNow < _suppressUacNudgeUntil) continue;
            // Candidates are captured when the prompt appears, not when the balloon is clicked, so
            // the request opens with up to 4 guesses.
            _uacGuess = _tracker.Find(4);
            // The balloon click handler checks _updateUrl first. Clearing it makes this balloon
            // open a request instead of a leftover download page.
            _updateUrl = null;
            _notifyIcon.BalloonTipTitle = "Need admin rights?";
            _notifyIcon.BalloonTipText  = "You don't need the admin password. Cancel that prompt, then click here (or right-click the file → \"Run as ParentGate\") to ask a parent on their phone.";
            _notifyIcon.BalloonTipIcon  = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(10000);
        }
        // convenient leak-avoidance if a PC ever accumulates many pids
        if (_seenConsentPids.Count > 64) _seenConsentPids.Clear();
    }

    internal static Icon LoadIcon()
    {
        try
        {
            var s = Ui.GetResourceStream(new Uri("pack://application:,,,/ParentGate.ico"))?.Stream;
            if (s is not null) return new Icon(s, SystemInformation.SmallIconSize);
        }
        catch { /* fall through */ }
        return SystemIcons.Shield;
    }

    public void Dispose()
    {
        _statusTimer.Stop();
        _uacTimer.Stop();
        _updateTimer.Stop();
        _tracker.Dispose();
        // Hiding the icon first removes it from the tray before the handle is released.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _icon.Dispose();
    }
}
