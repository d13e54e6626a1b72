// STAND-IN for the ParentGate service, which is not in this repository. The real one is a
// Windows service that holds the parent's settings, reaches the parent's phones and starts
// approved programs elevated. This console program serves the same pipe protocol, in memory:
// its options stand for the parent's settings, its console for the parent's phone, and what it
// starts runs as a plain child process with the stand-in's own rights. It reaches no phone.
//
//   ParentGateService [--phones N] [--online N] [--no-commands] [--quiet-until HH:mm] [--lifetime SECONDS]
//
// Then type   approve ID [name]   or   deny ID [reason…]

using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ParentGate.Core;

namespace ParentGate.ServiceStandIn;

static class Program
{
    const int OfflineAttempts = 3;
    const string Commands = "  approve ID [name]    deny ID [reason…]";

    static readonly object Gate = new();
    static readonly byte[] OfflineKey = RandomNumberGenerator.GetBytes(32);
    static readonly Dictionary<string, Request> Requests = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<HistoryEntry> History = new();

    static int _phonesPaired = 1, _phonesOnline = 1;
    static bool _allowCommands = true;
    static DateTime? _quietUntil;
    static TimeSpan _lifetime = TimeSpan.FromMinutes(10);

    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--phones": _phonesPaired = int.Parse(args[++i]); break;
                case "--online": _phonesOnline = int.Parse(args[++i]); break;
                case "--no-commands": _allowCommands = false; break;
                case "--lifetime": _lifetime = TimeSpan.FromSeconds(int.Parse(args[++i])); break;
                case "--quiet-until":
                    var until = DateTime.Today + TimeSpan.Parse(args[++i]);
                    _quietUntil = until > DateTime.Now ? until : until.AddDays(1);
                    break;
                default:
                    Console.Error.WriteLine("Usage: ParentGateService [--phones N] [--online N] [--no-commands] [--quiet-until HH:mm] [--lifetime SECONDS]");
                    return 3;
            }
        }

        _ = Task.Run(AcceptAsync);
        Console.WriteLine($"ParentGate service stand-in: listening on pipe \"{Protocol.PipeName}\". This console is the parent's phone:");
        Console.WriteLine(Commands);
        while (Console.ReadLine() is { } line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words[0] is not ("approve" or "deny")) { if (words.Length > 0) Console.WriteLine(Commands); continue; }
            Request? request;
            lock (Gate) request = Requests.GetValueOrDefault(words[1]);
            if (request is null || request.State is not null) { Console.WriteLine($"  No request {words[1]} is waiting."); continue; }
            if (words[0] == "approve") Approve(request, words.Length > 2 ? words[2] : "Parent");
            else Finish(request, RequestStates.Denied, "Parent", words.Length > 2 ? words[2] : "");
        }
        await Task.Delay(Timeout.Infinite);   // no console left: keep serving
        return 0;
    }

    static async Task AcceptAsync()
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(Protocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    static async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        var client = new Client(pipe.GetImpersonationUserName(), new StreamWriter(pipe, new UTF8Encoding(false)));
        var reader = new StreamReader(pipe, new UTF8Encoding(false));
        try
        {
            while (await reader.ReadLineAsync() is { } line)
                if (Json.Deserialize<IpcRequest>(line) is { } request) Handle(client, request);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
    }

    static void Handle(Client client, IpcRequest message)
    {
        switch (message.Op)
        {
            case "hello":
                client.Send(new IpcReply
                {
                    Ok = true, PhonesPaired = _phonesPaired, PhonesOnline = _phonesOnline, AllowCommands = _allowCommands,
                    QuietNow = DateTime.Now < _quietUntil, QuietUntil = _quietUntil?.ToString("HH:mm"),
                });
                break;
            case "submit": Submit(client, message); break;
            case "offline": Offline(client, message); break;
            case "cancel":
                var request = Find(client, message.Id);
                client.Send(request is null ? Refused("That request is no longer waiting.") : new IpcReply { Ok = true, Id = request.Id });
                if (request is not null) Finish(request, RequestStates.Cancelled, "", "");
                break;
            case "my-history":
                lock (Gate)
                    client.Send(new IpcReply { Ok = true, History = History.Where(h => h.User == client.User).Reverse().ToList() });
                break;
            default: client.Send(Refused($"Unknown request \"{message.Op}\".")); break;
        }
    }

    static void Submit(Client client, IpcRequest message)
    {
        var info = new RequestInfo { Kind = message.Kind ?? "" };
        if (info.Kind == RequestKinds.Program)
        {
            if (!File.Exists(message.Path)) { client.Send(Refused($"Can't find {message.Path}.")); return; }
            info.Path = message.Path;
            info.Args = message.Args ?? "";
            info.File = FileFactsOf(message.Path);
            info.Summary = (info.Path + " " + info.Args).TrimEnd();
        }
        else if (info.Kind == RequestKinds.Command)
        {
            if (!_allowCommands) { client.Send(Refused("A parent has turned off command requests.")); return; }
            info.Shell = message.Shell == Shells.PowerShell ? Shells.PowerShell : Shells.Cmd;
            info.Command = message.Command ?? "";
            info.Summary = (info.Shell == Shells.PowerShell ? "PS> " : "> ") + info.Command;
        }
        else { client.Send(Refused("Ask to run a program or a command.")); return; }

        if (_phonesPaired == 0) { client.Send(Refused("No parent phone is set up yet.")); return; }
        if (DateTime.Now < _quietUntil) { client.Send(Refused($"Quiet time until {_quietUntil:HH:mm} — you can ask again then.")); return; }

        var expiresAt = UnixTime.NowMs + (long)_lifetime.TotalMilliseconds;
        Request request;
        lock (Gate)
        {
            var pending = Requests.Values.Where(r => r.User == client.User && r.State is null).Select(r => r.Info).ToList();
            if (pending.Count > 0) { client.Send(new IpcReply { Error = "pending", PendingRequests = pending }); return; }
            request = new Request
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
                User = client.User, Owner = client, Info = info, Reason = message.Reason ?? "",
                WorkingDir = message.WorkingDir, At = DateTimeOffset.Now,
                Challenge = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8"),
            };
            Requests[request.Id] = request;
        }
        client.Send(new IpcReply
        {
            Ok = true, Id = request.Id, Request = info, PhonesOnline = _phonesOnline,
            Challenge = request.Challenge, ExpiresAt = expiresAt,
        });
        Console.WriteLine();
        Console.WriteLine($"  Request {request.Id} from {request.User}: {info.Summary}");
        Console.WriteLine($"    reason: {request.Reason}");
        Console.WriteLine($"    offline challenge {OfflineCode.Format(request.Challenge)}, answer {OfflineCode.Format(AnswerFor(request.Challenge))}");
        _ = Task.Delay(_lifetime).ContinueWith(_ => Finish(request, RequestStates.Expired, "", "Nobody answered in time."));
    }

    static void Offline(Client client, IpcRequest message)
    {
        var request = Find(client, message.Id);
        if (request is null) { client.Send(Refused("That request is no longer waiting.")); return; }
        bool right;
        int left;
        lock (Gate)
        {
            right = request.AttemptsLeft > 0 && OfflineCode.Normalize(message.Code) == AnswerFor(request.Challenge);
            if (!right && request.AttemptsLeft > 0) request.AttemptsLeft--;
            left = request.AttemptsLeft;
        }
        if (!right)
        {
            client.Send(new IpcReply
            {
                Id = request.Id, OfflineAttemptsLeft = left,
                Error = left > 0 ? $"That answer code isn't right. {left} tr{(left == 1 ? "y" : "ies")} left." : "That answer code isn't right, and there are no tries left.",
            });
            return;
        }
        client.Send(new IpcReply { Ok = true, Id = request.Id });
        Approve(request, "Parent (offline code)");
    }

    /// <summary>The parent's answer to a challenge: what the parent's app works out with the key it was paired with.</summary>
    static string AnswerFor(string challenge) =>
        (BitConverter.ToUInt32(HMACSHA256.HashData(OfflineKey, Encoding.ASCII.GetBytes(challenge))) % 100_000_000).ToString("D8");

    static void Approve(Request request, string by)
    {
        lock (Gate)
        {
            if (request.State is not null) return;
            request.State = RequestStates.Approved;
        }
        Console.WriteLine($"  Request {request.Id} approved by {by}.");
        request.Owner.Send(new IpcReply { Op = "status", Id = request.Id, State = RequestStates.Approved, DecidedBy = by });
        try
        {
            using var process = Process.Start(StartInfo(request));
            Finish(request, RequestStates.Launched, by, "");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            Finish(request, RequestStates.Failed, by, e.Message);
        }
    }

    static ProcessStartInfo StartInfo(Request request)
    {
        var info = request.Info;
        var start = info.Kind == RequestKinds.Program
            ? new ProcessStartInfo(info.Path!, info.Args) { UseShellExecute = true }
            : info.Shell == Shells.PowerShell
                ? new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh") { ArgumentList = { "-Command", info.Command! } }
                : OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("cmd.exe", "/c " + info.Command)
                    : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", info.Command! } };
        start.WorkingDirectory = Directory.Exists(request.WorkingDir) ? request.WorkingDir : "";
        return start;
    }

    /// <summary>Ends a request once: the last status to its asker, and a line in the history.
    /// Launched and failed follow approval; denied, expired and cancelled end a request still waiting.</summary>
    static void Finish(Request request, string state, string by, string detail)
    {
        lock (Gate)
        {
            if (request.State != (state is RequestStates.Launched or RequestStates.Failed ? RequestStates.Approved : null)) return;
            request.State = state;
            History.Add(new HistoryEntry
            {
                At = request.At, User = request.User, What = request.Info.Summary, Reason = request.Reason,
                State = state, DecidedBy = by, Detail = detail,
            });
        }
        Console.WriteLine($"  Request {request.Id}: {state}{(detail.Length > 0 ? " — " + detail : "")}");
        request.Owner.Send(new IpcReply { Op = "status", Id = request.Id, State = state, DecidedBy = by, Detail = detail });
    }

    static Request? Find(Client client, string? id)
    {
        lock (Gate)
            return id is not null && Requests.TryGetValue(id, out var r) && r.User == client.User && r.State is null ? r : null;
    }

    static IpcReply Refused(string error) => new() { Error = error };

    static FileFacts FileFactsOf(string path)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return new FileFacts { Signature = "valid", Publisher = cert.GetNameInfo(X509NameType.SimpleName, false) };
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            return new FileFacts { Signature = "unsigned" };
        }
    }

    sealed class Request
    {
        public required string Id, User, Reason, Challenge;
        public required Client Owner;
        public required RequestInfo Info;
        public required string? WorkingDir;
        public required DateTimeOffset At;
        public string? State;   // null while waiting for a parent
        public int AttemptsLeft = OfflineAttempts;
    }

    /// <summary>One connected pipe: who is on the other end, and the way to write to it.</summary>
    sealed class Client(string user, StreamWriter writer)
    {
        public string User { get; } = user;

        public void Send(IpcReply reply)
        {
            lock (this)
            {
                try { writer.WriteLine(Json.Serialize(reply)); writer.Flush(); }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { }   // the asker has gone
            }
        }
    }
}
