/*
 * Lets a user ask a parent to run a program or a shell command, then waits in place for the
 * answer. On load it connects to the background service over a pipe client and sends "hello",
 * whose reply decides whether sending is allowed. A successful submit switches to the waiting
 * panel, starts a once-a-second countdown and starts a read loop. The loop consumes status
 * messages for the stored request id until a terminal state reaches ShowResult. Closing while
 * waiting either hides the window behind a tray icon or lets it close, and OnClosed cancels the
 * shared token so all pending pipe reads end.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// The window the kid uses to ask a parent for something. It stays open while the
/// service waits for an answer, so the request can be cancelled and the result shown
/// in place.
/// </summary>
public partial class RequestWindow : Window
{
    /// <summary>
    /// File card checks use this set, matched lowercase and with the dot. The browse dialog filter
    /// spells out the same list on its own, so a change here needs the same change there.
    /// </summary>
    internal static readonly string[] AllowedExtensions = [".exe", ".msi", ".bat", ".cmd", ".ps1"];

    /// <summary>
    /// Passed to connect, call and read operations; cancelling it in OnClosed makes the read loop
    /// end with OperationCanceledException, which is swallowed. Offline-code and cancel sends use
    /// CancellationToken.None instead.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Only redraws text from _expiresAt; started in ShowWaiting and stopped in ShowResult and
    /// OnClosed.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null means no usable connection: set when connecting fails or a "lost" result arrives. Send,
    /// code and cancel handlers return early on null, and OnTryAgain reconnects.
    /// </summary>
    private GatePipeClient? _client;
    /// <summary>
    /// Id of the request being waited on; the read loop drops status messages carrying any other
    /// id.
    /// </summary>
    private string? _requestId;
    /// <summary>
    /// Expiry as Unix milliseconds, compared with UnixTime.NowMs.
    /// </summary>
    private long _expiresAt;
    /// <summary>
    /// True from ShowWaiting until ShowResult; decides whether closing prompts and whether a
    /// dropped pipe is reported as "lost".
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Set while the window is hidden behind the tray icon; it skips the closing prompt and allows
    /// a delayed auto-close after the result.
    /// </summary>
    private bool _hidden;
    private System.Windows.Forms.NotifyIcon? _backgroundIcon;
    /// <summary>
    /// When set, the request is sent as soon as the connection allows. After a launch the window
    /// closes itself and no shortcut button is offered.
    /// </summary>
    private readonly bool _autoSend;
    /// <summary>
    /// Display name tied to the path it came from; OnAddShortcut uses it only while the path box
    /// still holds that same path, ignoring case.
    /// </summary>
    private (string path, string name)? _chosenName;

    /// <summary>
    /// With suggestions and no path, the first suggestion becomes the program. SetProgram then
    /// resolves a .lnk to its target and arguments.
    /// </summary>
    public RequestWindow(string? path, bool commandMode, IReadOnlyList<PickItem>? suggestions = null, string args = "",
        bool autoSend = false)
    {
        InitializeComponent();
        _autoSend = autoSend;

        if (suggestions is { Count: > 0 })
        {
            SuggestList.ItemsSource = suggestions;
            SuggestCard.Visibility = Visibility.Visible;
            if (string.IsNullOrEmpty(path)) path = suggestions[0].Path;
        }

        if (commandMode) CommandTab.IsChecked = true;
        if (!string.IsNullOrEmpty(path)) SetProgram(path, args);

        _countdown.Tick += (_, _) => UpdateCountdown();
        // Connecting waits for Loaded so status text and buttons exist. Auto-send fires only if
        // connecting succeeded and ShowHello left Send enabled; a missing paired phone or quiet
        // time blocks it.
        Loaded += async (_, _) =>
        {
            if (commandMode) CommandBox.Focus();
            else if (string.IsNullOrEmpty(path)) PathBox.Focus();
            else ReasonBox.Focus();
            await ConnectAsync();
            // A shortcut was clicked: send the request straight to the parent's phone.
            if (_autoSend && _client is not null && SendButton.IsEnabled) OnSend(this, new RoutedEventArgs());
        };
    }

    // -- Connecting ---------------------------------------------------------------

    private async Task ConnectAsync()
    {
        // Any failure, whether in connecting or in the hello call, leaves _client null and Send
        // disabled, so later handlers see no connection.
        try
        {
            _client = new GatePipeClient();
            await _client.ConnectAsync(3000, _cts.Token);
            var hello = await _client.CallAsync(new IpcRequest { Op = "hello" }, _cts.Token);
            ShowHello(hello);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not reach the service: {ex.Message}");
            _client = null;
            SetStatus("ParentGate isn't running on this PC. Ask a parent to reinstall it.", "Brush.Danger");
            SendButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// The commands switch applies first on its own. A missing paired phone then wins over quiet
    /// time, and each of those returns with Send disabled. Otherwise the online count picks the
    /// text: 1 gives "1 parent phone is connected.", 3 gives "3 parent phones are connected.", and
    /// 0 gives a warning while Send stays enabled for the offline code.
    /// </summary>
    private void ShowHello(IpcReply hello)
    {
        if (!hello.AllowCommands)
        {
            CommandTab.IsEnabled = false;
            CommandTab.ToolTip = "A parent has turned off command requests.";
            ProgramTab.IsChecked = true;
        }

        if (hello.PhonesPaired == 0)
        {
            SetStatus("No parent phone is set up yet.", "Brush.Danger");
            SendButton.IsEnabled = false;
            return;
        }
        if (hello.QuietNow)
        {
            SetStatus($"Quiet time until {hello.QuietUntil} — you can ask again then.", "Brush.Warning");
            SendButton.IsEnabled = false;
            return;
        }
        SetStatus(hello.PhonesOnline > 0
            ? $"{hello.PhonesOnline} parent phone{(hello.PhonesOnline == 1 ? " is" : "s are")} connected."
            : "No parent phone is connected — you can still use an offline code.",
            hello.PhonesOnline > 0 ? "Brush.Success" : "Brush.Warning");
    }

    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        // A resource reference, so the fill follows the named brush; the key must exist in the
        // app's resources.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
    }

    // -- Picking what to open -----------------------------------------------------

    private void OnKindChanged(object sender, RoutedEventArgs e)
    {
        // The guard covers calls that arrive while InitializeComponent is still setting checked
        // states, before the named panels exist.
        if (ProgramFields is null) return;
        var isProgram = ProgramTab.IsChecked == true;
        ProgramFields.Visibility = isProgram ? Visibility.Visible : Visibility.Collapsed;
        CommandFields.Visibility = isProgram ? Visibility.Collapsed : Visibility.Visible;
        ComposeError.Visibility = Visibility.Collapsed;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the program or installer",
            Filter = "Programs and installers (*.exe;*.msi;*.bat;*.cmd;*.ps1)|*.exe;*.msi;*.bat;*.cmd;*.ps1",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        };
        // Setting the text raises OnPathChanged, which fills the file card.
        if (dialog.ShowDialog(this) == true) PathBox.Text = dialog.FileName;
    }

    private void OnChooseFromList(object sender, RoutedEventArgs e)
    {
        var picker = new AppPickerWindow(null) { Owner = this };
        // Returns when the picker is dismissed or nothing was chosen.
        if (picker.ShowDialog() != true || picker.Chosen is not { } chosen) return;
        PathBox.Text = chosen.Path;
        ArgsBox.Text = chosen.Args;
        _chosenName = (chosen.Path, chosen.Name);
        // The reason box is prefilled with the app name only when the pick carries arguments and
        // no reason was typed.
        if (chosen.Args.Length > 0 && ReasonBox.Text.Length == 0) ReasonBox.Text = chosen.Name;
        ReasonBox.Focus();
    }

    private void OnPickSuggestion(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each suggestion is a Border whose Tag holds its PickItem; clicks on anything else are
        // ignored.
        if ((sender as Border)?.Tag is not PickItem item) return;
        PathBox.Text = item.Path;
        ArgsBox.Text = item.Args;
        _chosenName = (item.Path, ParentGateShortcut.NameFor(item.Path));
        ReasonBox.Focus();
    }

    private void OnFileDropped(object sender, DragEventArgs e)
    {
        // Only the first dropped file is used, and dropping forces the program tab.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        ProgramTab.IsChecked = true;
        SetProgram(files[0], "");
        ReasonBox.Focus();
    }

    /// <summary>Sets the program shown. A shortcut resolves to its real target first.</summary>
    private void SetProgram(string path, string args)
    {
        // If the .lnk cannot be resolved, the .lnk path itself is shown. On success the name comes
        // from the shortcut file while the path becomes the target, so a "Game.lnk" keeps its own
        // name for a later shortcut.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && TryResolveShortcut(path, out var target, out var shortcutArgs))
        {
            _chosenName = (target, ParentGateShortcut.NameFor(path));
            path = target;
            args = shortcutArgs;
        }
        PathBox.Text = path;
        ArgsBox.Text = args;
    }

    internal static bool TryResolveShortcut(string link, out string target, out string args)
    {
        // Both outputs are cleared first so they hold empty strings on every failure path.
        target = args = "";
        try
        {
            // Uses the WScript.Shell COM object through late binding; CreateShortcut on an
            // existing .lnk path loads its stored target and arguments.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return false;
            dynamic shell = Activator.CreateInstance(shellType)!;
            var shortcut = shell.CreateShortcut(link);
            target = (string)(shortcut.TargetPath ?? "");
            args = (string)(shortcut.Arguments ?? "");
            // True only for a non-empty target that is an existing file, so shortcuts to folders
            // also return false.
            return target.Length > 0 && File.Exists(target);
        }
        catch { return false; }
    }

    private void OnPathChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every edit. Whitespace is trimmed first and then quotes, so a pasted "C:\x.exe"
        // with quotes still matches a file.
        var path = PathBox.Text.Trim().Trim('"');
        if (!File.Exists(path))
        {
            FileCard.Visibility = Visibility.Collapsed;
            return;
        }
        var info = new FileInfo(path);
        FileTitle.Text = info.Name;
        FileIcon.Source = ExtractIcon(path);
        var signer = ReadSigner(path);
        // For a 1.5 MB signed file this reads "1.5 MB · Signed by X". For an unsigned .zip it
        // reads "… · Signature checked when you send · ParentGate can't run this type of file".
        FileMeta.Text = FormatSize(info.Length) + " · "
            + (signer.Length > 0 ? "Signed by " + signer : "Signature checked when you send")
            + (AllowedExtensions.Contains(info.Extension.ToLowerInvariant()) ? "" : " · ParentGate can't run this type of file");
        FileCard.Visibility = Visibility.Visible;
    }

    // -- Sending ------------------------------------------------------------------

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // No connection means nothing to send; the button is normally disabled in that case
        // already.
        if (_client is null) return;
        ComposeError.Visibility = Visibility.Collapsed;

        // The reason is trimmed and sent even when empty.
        var request = new IpcRequest { Op = "submit", Reason = ReasonBox.Text.Trim() };
        if (ProgramTab.IsChecked == true)
        {
            // Same normalisation as the file card, so the path sent matches the one previewed.
            var path = PathBox.Text.Trim().Trim('"');
            if (path.Length == 0) { ShowComposeError("Choose the program you want to run."); return; }
            request.Kind = "program";
            request.Path = path;
            request.Args = ArgsBox.Text.Trim();
            // The program runs from its own folder; a command below runs from the user profile.
            request.WorkingDir = Path.GetDirectoryName(path);
        }
        else
        {
            if (CommandBox.Text.Trim().Length == 0) { ShowComposeError("Type the command you want to run."); return; }
            request.Kind = "command";
            request.Command = CommandBox.Text.Trim();
            // The shell comes from the selected item's Tag and falls back to "cmd" when nothing
            // usable is selected.
            request.Shell = (ShellBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "cmd";
            request.WorkingDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        // Disabled for the duration of the call to stop a double submit. The finally block
        // restores it even on success, when the compose panel is already hidden.
        SendButton.IsEnabled = false;
        SendButton.Content = "Sending…";
        try
        {
            var submitted = await _client.CallAsync(request, _cts.Token);
            // A refusal is any reply that is not Ok or has no Id. With a "pending" error and two
            // waiting requests, the text reads "You already have 2 requests waiting…" and quotes
            // the first summary.
            if (!submitted.Ok || submitted.Id is null)
            {
                // A pending request is refused silently. Say how many are waiting, since
                // the answer to tapping again is only coming if someone sees it.
                if (submitted.Error == "pending" && submitted.PendingRequests is { Count: > 0 } pending)
                    ShowComposeError("You already have " + (pending.Count == 1 ? "a request" : $"{pending.Count} requests") +
                        $" waiting for a parent (\"{pending[0].Summary}\"). Wait for that answer before asking again.");
                else
                    ShowComposeError(submitted.Error ?? "The request was refused.");
                return;
            }
            ShowWaiting(submitted);
            // Started only after a successful submit and not awaited; the loop catches its own
            // exceptions.
            _ = ReadLoopAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowComposeError($"Lost the connection to ParentGate: {ex.Message}");
        }
        finally
        {
            SendButton.IsEnabled = true;
            SendButton.Content = "Send to parent";
        }
    }

    private void ShowComposeError(string message)
    {
        ComposeError.Text = message;
        ComposeError.Visibility = Visibility.Visible;
    }

    // -- Waiting ------------------------------------------------------------------

    private void ShowWaiting(IpcReply submitted)
    {
        // Id and expiry are stored before the countdown starts, since the first tick reads them.
        _requestId = submitted.Id;
        _expiresAt = submitted.ExpiresAt;
        _waiting = true;

        // A successful submit is expected to echo the request back.
        var what = submitted.Request!;
        WaitingSubtitle.Text = submitted.PhonesOnline > 0
            ? $"Sent to {submitted.PhonesOnline} parent phone{(submitted.PhonesOnline == 1 ? "" : "s")}. You can keep using the PC — just leave this window open."
            : "No parent phone is connected right now. Use the code below, or wait in case one connects.";
        // A PowerShell command "dir" shows as "PS> dir". A program with arguments shows as the
        // path, a space and the arguments.
        WaitingWhat.Text = what.Kind == "command"
            ? (what.Shell == "powershell" ? "PS>" : ">") + " " + what.Command
            : what.Path + (what.Args.Length > 0 ? " " + what.Args : "");
        // Any signature value other than "valid" or "invalid" is shown as unsigned.
        WaitingSigner.Text = what.File is null ? "" : what.File.Signature switch
        {
            "valid" => "Signed by " + what.File.Publisher,
            "invalid" => "Warning: this file's digital signature is broken.",
            _ => "Not digitally signed",
        };
        WaitingSigner.Visibility = what.File is null ? Visibility.Collapsed : Visibility.Visible;

        // The offline card appears only when the service sent a challenge, and it clears any
        // answer or error from an earlier request.
        if (submitted.Challenge is not null)
        {
            OfflineCard.Visibility = Visibility.Visible;
            ChallengeText.Text = OfflineCode.Format(submitted.Challenge);
            AnswerBox.Text = "";
            AnswerError.Visibility = Visibility.Collapsed;
        }
        else OfflineCard.Visibility = Visibility.Collapsed;

        ComposePanel.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Visible;
        ResultPanel.Visibility = Visibility.Collapsed;
        // Drawn once now so the first value appears without waiting a second for the first tick.
        UpdateCountdown();
        _countdown.Start();
    }

    private void UpdateCountdown()
    {
        // Clamped at zero. For example, 125 000 ms left reads "Expires in 2:05", and a passed
        // expiry reads "0:00".
        var left = TimeSpan.FromMilliseconds(Math.Max(0, _expiresAt - UnixTime.NowMs));
        CountdownText.Text = $"Expires in {(int)left.TotalMinutes}:{left.Seconds:D2}";
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // The loop also stops when _client is set to null.
            while (_client is not null)
            {
                var message = await _client.ReadAsync(_cts.Token);
                // A null message means the pipe closed; it counts as lost only while still
                // waiting.
                if (message is null) { if (_waiting) ShowResult("lost", "", ""); return; }

                // Replies to offline-code and cancel sends land here because those went out with
                // SendAsync. A failed code shows its error, and the button stays usable only while
                // attempts remain.
                if (message.Op == "reply")
                {
                    // A wrong offline code arrives as a reply with attempts left.
                    if (!message.Ok && message.Error is not null)
                    {
                        AnswerError.Text = message.Error;
                        AnswerError.Visibility = Visibility.Visible;
                        UseCodeButton.IsEnabled = message.OfflineAttemptsLeft > 0;
                    }
                    continue;
                }
                // Other message kinds, and statuses for other request ids, are skipped.
                if (message.Op != "status" || message.Id != _requestId) continue;

                // "approved" is not terminal; the loop keeps reading until a launched or failed
                // state arrives.
                if (message.State == "approved") { WaitingSubtitle.Text = "Approved by " + message.DecidedBy + ". Starting…"; continue; }
                if (!RequestStates.IsTerminal(message.State ?? "")) continue;
                ShowResult(message.State, message.DecidedBy ?? "", message.Detail ?? "");
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Warn($"Request window lost the pipe: {ex.Message}");
            if (_waiting) ShowResult("lost", "", "");
        }
    }

    /// <summary>
    /// The outcome arrives through the read loop, not from this call.
    /// </summary>
    private async void OnUseCode(object sender, RoutedEventArgs e)
    {
        if (_client is null || _requestId is null) return;
        // Normalize returning null means the text is not a valid code. The trimmed text, not the
        // normalised form, is what gets sent.
        if (OfflineCode.Normalize(AnswerBox.Text) is null)
        {
            AnswerError.Text = "The answer code has 8 digits, like 1234-5678.";
            AnswerError.Visibility = Visibility.Visible;
            return;
        }
        AnswerError.Visibility = Visibility.Collapsed;

        await _client.SendAsync(new IpcRequest { Op = "offline", Id = _requestId, Code = AnswerBox.Text.Trim() }, CancellationToken.None);
    }

    private void OnAnswerKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter submits the code too; marking it handled stops the key going further.
        if (e.Key == System.Windows.Input.Key.Enter) { OnUseCode(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// The window keeps waiting; a "cancelled" status through the read loop ends it.
    /// </summary>
    private async void OnCancelRequest(object sender, RoutedEventArgs e)
    {
        if (_client is not null && _requestId is not null)
            await _client.SendAsync(new IpcRequest { Op = "cancel", Id = _requestId }, CancellationToken.None);
    }

    private void ShowResult(string state, string decidedBy, string detail)
    {
        // Cleared first so closing after a result no longer prompts.
        _waiting = false;
        _countdown.Stop();
        var who = string.IsNullOrEmpty(decidedBy) ? "A parent" : decidedBy;

        // States without their own case, including "lost", fall to the connection-lost text.
        var (glyph, brush, heading, message) = state switch
        {
            "launched" => ("\uE73E", "Brush.Success", "Approved — it's starting now", $"Approved by {who}. Look for the new window; it has admin rights."),
            "failed" => ("\uE7BA", "Brush.Warning", "Approved, but it didn't start", string.IsNullOrEmpty(detail) ? "Something went wrong starting it." : detail),
            "denied" => ("\uE711", "Brush.Danger", "A parent said no",
                string.IsNullOrEmpty(detail) ? $"{who} didn't approve this one. Talk to them if you think it's needed."
                                             : $"{who} said: “{detail}”"),
            "expired" => ("\uE823", "Brush.Warning", "No answer in time", "Nobody answered before the request expired. You can ask again, or call a parent and use the offline code."),
            "cancelled" => ("\uE711", "Brush.TextDim", "Request cancelled", string.IsNullOrEmpty(detail) ? "The request was withdrawn." : detail),
            _ => ("\uE7BA", "Brush.Danger", "Lost the connection to ParentGate", "The ParentGate service stopped responding. Try again in a moment."),
        };

        ResultGlyph.Text = glyph;
        ResultBadge.SetResourceReference(Border.BackgroundProperty, brush);
        ResultTitle.Text = heading;
        ResultDetail.Text = message;
        // Try again is hidden only after a successful launch.
        TryAgainButton.Visibility = state == "launched" ? Visibility.Collapsed : Visibility.Visible;
        // Only after a successful launch, only when the request was typed rather than
        // brought here by a shortcut (a shortcut already exists), and only for a program
        // — there's nowhere sensible to put a shortcut for a command the kid types.
        ShortcutButton.Visibility = state == "launched" && !_autoSend && ProgramTab.IsChecked == true
            && File.Exists(PathBox.Text.Trim().Trim('"'))
                ? Visibility.Visible : Visibility.Collapsed;
        // Reset because an earlier result may have left the button disabled with "Added to …"
        // text.
        ShortcutButton.IsEnabled = true;
        ShortcutButton.Content = "Add a shortcut for next time";

        // An approved request done from the desktop icon has nothing left to tell.
        if (state == "launched" && _autoSend)
        {
            // Closes 2.5 seconds after a launch that came from a shortcut.
            var close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            close.Tick += (_, _) => { close.Stop(); Close(); };
            close.Start();
        }

        ComposePanel.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;

        // Dropping the client makes Try again reconnect instead of reusing a dead pipe.
        if (state == "lost") _client = null;

        // While hidden, a balloon shows the result. The window then closes after 20 seconds on
        // launch or 120 otherwise, but only if it is still hidden when the timer fires.
        if (_hidden && _backgroundIcon is not null)
        {
            _backgroundIcon.ShowBalloonTip(15_000, heading, message,
                state == "launched" ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
            var closeAfter = new DispatcherTimer { Interval = TimeSpan.FromSeconds(state == "launched" ? 20 : 120) };
            closeAfter.Tick += (_, _) => { closeAfter.Stop(); if (_hidden) Close(); };
            closeAfter.Start();
        }
    }

    // -- Hiding to the tray -------------------------------------------------------

    private void HideToBackground()
    {
        // The flag is set before Hide, so the closing prompt is skipped from now on.
        _hidden = true;
        _backgroundIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = TrayIcon.LoadIcon(),
            Text = "ParentGate — waiting for a parent",
            Visible = true,
        };
        // Either click restores the window, which also removes the tray icon.
        _backgroundIcon.BalloonTipClicked += (_, _) => Restore();
        _backgroundIcon.MouseClick += (_, _) => Restore();
        Hide();
        _backgroundIcon.ShowBalloonTip(5000, "Still waiting for a parent",
            "Carry on — you'll get a notification here when they answer.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// The icon is disposed and nulled, so a later result shows no balloon and no auto-close timer
    /// is set.
    /// </summary>
    private void Restore()
    {
        _hidden = false;
        _backgroundIcon?.Dispose();
        _backgroundIcon = null;
        Show();
        Activate();
    }

    private void OnAddShortcut(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim().Trim('"');
        // The picker's name is reused only for the same path; otherwise a name is derived from the
        // path.
        var name = _chosenName is { } c && c.path.Equals(path, StringComparison.OrdinalIgnoreCase) ? c.name
            : ParentGateShortcut.NameFor(path);
        try
        {
            // On success the returned location is shown and the button disabled. On failure it
            // stays enabled for another try.
            var where = ParentGateShortcut.Create(path, ArgsBox.Text.Trim(), name);
            ShortcutButton.Content = "Added to " + where;
            ShortcutButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not create a shortcut: {ex.Message}");
            ShortcutButton.Content = "Couldn't add a shortcut";
        }
    }

    private async void OnTryAgain(object sender, RoutedEventArgs e)
    {
        // Clearing the id makes late statuses from the old request drop out in the read loop.
        _requestId = null;
        ResultPanel.Visibility = Visibility.Collapsed;
        ComposePanel.Visibility = Visibility.Visible;
        // Send is enabled before reconnecting; ConnectAsync disables it again if reaching the
        // service fails.
        if (_client is null) { SendButton.IsEnabled = true; await ConnectAsync(); return; }

        // Re-check status: the situation may have changed while the answer was coming in.
        try { var hello = await _client.CallAsync(new IpcRequest { Op = "hello" }, _cts.Token); ShowHello(hello); }
        catch { }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // -- Window lifetime ----------------------------------------------------------

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Prompts only while waiting and visible. Yes hides to the tray, Cancel keeps the window
        // open, and No lets the close go ahead.
        if (_waiting && !_hidden)
        {
            var choice = System.Windows.MessageBox.Show(this,
                "Keep waiting in the background?\n\n" +
                "Yes — hide this window; you'll get a notification when a parent answers.\n" +
                "No — cancel the request.",
                "ParentGate", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Yes) { HideToBackground(); e.Cancel = true; return; }
            if (choice == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        }
        base.OnClosing(e);
    }

    protected override async void OnClosed(EventArgs e)
    {
        // Cancelling the token ends the read loop before the client is disposed.
        base.OnClosed(e);
        _countdown.Stop();
        _cts.Cancel();
        _backgroundIcon?.Dispose();
        if (_client is not null) await _client.DisposeAsync();
    }

    internal static ImageSource? ExtractIcon(string path)
    {
        try
        {
            // Dispose the icon: it holds a GDI handle.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            // Any failure, or no associated icon, yields null, so the card shows no picture.
            if (icon is null) return null;
            // Converts the icon handle into a WPF bitmap; Freeze makes it immutable and usable
            // from any thread.
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch { return null; }
    }

    private static string ReadSigner(string path)
    {
        try
        {
            // CreateFromSignedFile throws for unsigned files, which becomes an empty name.
            // SimpleName with false reads the subject, not the issuer.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Binary thresholds. For example, 500 gives "500 bytes", 2048 gives "2 KB", and 1 572 864
    /// gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:0.0} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes",
    };
}
