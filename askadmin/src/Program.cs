/*
 * Parses the command line into one approval request, sends it to the ParentGate service over a
 * pipe, then prints status messages until a final state decides the exit code. The service's own
 * record of the request, not the locally built one, is what gets shown to the user. Ctrl+C and,
 * when the service returns a challenge, typed offline codes feed back into the same connection
 * while the main loop waits.
 */
using System.Text;
using System.Text.RegularExpressions;
using ParentGate.Core;

// askadmin — ask a parent to approve running something as administrator.
//
//   askadmin --reason "downloading a camera driver" <program.exe|setup.msi|script.bat|script.ps1> [args…]
//   askadmin --reason "…" --powershell --cmd <command line…>
//
// It sends the parent's service the exact thing to run (not a copy of this
// command line). If they approve, ParentGate starts it in a new window with
// admin rights. Exit code: 0 approved, 1 denied, 2 expired/cancelled, 3 error.

static class Program
{
    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        var argv = args.ToList();
        if (argv.Count == 0 || argv[0] is "-h" or "--help" or "/?")
        {
            Console.WriteLine(
                """
                askadmin - ask a parent to approve running something as administrator.

                  askadmin [--reason "why"] <program.exe | setup.msi | script.bat | script.ps1> [arguments...]
                  askadmin [--reason "why"] [--powershell] --cmd <command line...>

                A notification goes to the parent's phone. If they approve, the program
                starts with admin rights in a new window.
                """);
            // Running with no arguments counts as an error (3), while an explicit help flag
            // succeeds (0).
            return argv.Count == 0 ? 3 : 0;
        }

        var reason = "";
        var ps = false; var asCmd = false;
        // Options are read only from the front; the first word that is not an option ends parsing,
        // so options placed after the program name are passed through as its arguments.
        while (argv.Count > 0)
        {
            if (argv[0] == "--reason" && argv.Count > 1) { reason = argv[1]; argv.RemoveRange(0, 2); continue; }
            if (argv[0] == "--powershell") { ps = true; argv.RemoveAt(0); continue; }
            // Stopping here makes everything after --cmd command text, including words that look
            // like options.
            if (argv[0] == "--cmd") { asCmd = true; argv.RemoveAt(0); break; }
            break; // the rest is the program
        }
        if (argv.Count == 0) { Console.Error.WriteLine("Nothing to run. See askadmin --help."); return 3; }

        var req = new IpcRequest
        {
            Op = "submit", Reason = reason,
            WorkingDir = Environment.CurrentDirectory,
        };
        // The path is resolved against the current directory. If --cmd was not given and no file
        // exists there, the input falls back to a shell command, so "ipconfig /all" runs under
        // cmd.
        var resolved = Path.GetFullPath(argv[0]);
        if (!asCmd && File.Exists(resolved))
        {
            req.Kind = "program";
            req.Path = resolved;
            req.Args = string.Join(" ", argv.Skip(1).Select(Quote));
        }
        else
        {
            req.Kind = "command";
            req.Shell = ps ? "powershell" : "cmd";
            // A single argument is sent verbatim, so a whole command line given in one quoted
            // argument keeps its own quoting; several arguments are each quoted and joined with
            // spaces.
            req.Command = argv.Count == 1 ? argv[0] : string.Join(" ", argv.Select(Quote));
        }

        await using var client = new GatePipeClient();
        try { await client.ConnectAsync(3000); }
        catch (Exception e) { Console.Error.WriteLine("Can't reach ParentGate: " + e.Message); return 3; }
        // The reply to hello is awaited but not checked before submit.
        await client.CallAsync(new IpcRequest { Op = "hello" });

        var submitted = await client.CallAsync(req);
        if (!submitted.Ok || submitted.Id is null)
        {
            Console.Error.WriteLine(submitted.Error ?? "The request was refused.");
            return 3;
        }
        // The service's copy of the request is printed, so the user sees exactly what the parent
        // is asked to approve.
        var sent = submitted.Request!;
        Console.WriteLine();
        Console.WriteLine(sent.Kind == "command"
            ? $"  Asking a parent to run ({sent.Shell}):  {sent.Command}"
            : $"  Asking a parent to run:  {sent.Path} {sent.Args}".TrimEnd());
        if (sent.File is { } f)
            Console.WriteLine(f.Signature switch
            {
                "valid"   => $"  Signed by {f.Publisher}",
                "invalid" => "  WARNING: the digital signature is broken",
                _         => "  Not digitally signed",
            });
        Console.WriteLine();
        Console.WriteLine(submitted.PhonesOnline > 0
            ? $"  Sent to {submitted.PhonesOnline} parent phone{(submitted.PhonesOnline == 1 ? "" : "s")}. Waiting for an answer…"
            : "  No parent phone is connected right now.");
        if (submitted.Challenge is { } challenge)
        {
            Console.WriteLine("  Parent can't see it? Read them this code: " + OfflineCode.Format(challenge));
            Console.WriteLine("  then type the code they give you and press Enter.");
        }
        Console.WriteLine("  (Ctrl+C to cancel)");
        Console.WriteLine();

        using var cts = new CancellationTokenSource();
        // Cancelling the key press keeps the process alive, so the catch below can still tell the
        // service to cancel.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // The reader runs only when a challenge exists. Each non-blank line goes out as an offline
        // code, and the service's answer returns as a reply message in the loop below. End of
        // input stops the reader.
        if (submitted.Challenge is not null)
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    var line = Console.ReadLine();
                    if (line is null) return;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    await client.SendAsync(new IpcRequest
                        { Op = "offline", Id = submitted.Id, Code = line.Trim() });
                }
            });

        try
        {
            while (true)
            {
                // Ctrl+C cancels this read, which throws OperationCanceledException into the catch
                // below.
                var msg = await client.ReadAsync(cts.Token);
                if (msg is null) { Console.Error.WriteLine("  Lost the connection to ParentGate."); return 3; }
                // Replies, including those to offline codes, only print an error and never end the
                // wait.
                if (msg.Op == "reply") { if (!msg.Ok && msg.Error is not null) Console.WriteLine("  " + msg.Error); continue; }
                // Status updates for other request ids are skipped.
                if (msg.Op != "status" || msg.Id != submitted.Id) continue;
                switch (msg.State)
                {
                    // Approval does not end the loop; the outcome is decided by the following
                    // launched or failed status.
                    case "approved":
                        Console.WriteLine($"  Approved by {msg.DecidedBy}. Starting…"); break;
                    case "launched":
                        Console.WriteLine("  Started with admin rights in a new window."); return 0;
                    case "failed":
                        Console.WriteLine($"  Approved, but it could not start: {msg.Detail}"); return 3;
                    case "denied":
                        Console.WriteLine(string.IsNullOrEmpty(msg.Detail)
                            ? $"  {msg.DecidedBy} said no."
                            : $"  {msg.DecidedBy} said no: “{msg.Detail}”");
                        return 1;
                    case "expired":
                        Console.WriteLine("  No parent answered in time."); return 2;
                    case "cancelled":
                        Console.WriteLine($"  Cancelled. {msg.Detail}"); return 2;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The cancel goes out on the same connection so the service can drop the pending
            // request before exit code 2 is returned.
            await client.SendAsync(new IpcRequest { Op = "cancel", Id = submitted.Id });
            Console.WriteLine("  Cancelled.");
            return 2;
        }
    }

    /// <summary>Quote an argument only when it needs it, for a paper trail that copies back to a terminal.</summary>
    internal static string Quote(string arg) =>
        arg.Length > 0 && !arg.Any(char.IsWhiteSpace) ? arg : "\"" + Regex.Replace(arg, @"(\\+)(?=""|\z)", "$1$1").Replace("\"", "\\\"") + "\"";
}
