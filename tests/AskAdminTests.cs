using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace ParentGate.Tests;

/// <summary>askadmin as a user runs it, against the service stand-in, with a test typing at the stand-in's terminal.</summary>
[Collection("pipe")]
public sealed class AskAdminTests : IDisposable
{
    /// <summary>
    /// Every wait for output and every exit check gives up after 60 seconds.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
    private readonly List<Terminal> _started = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("parentgate-").FullName;

    private sealed class Terminal(Process process) : IDisposable
    {
        private readonly List<string> _lines = new();
        public Process Process { get; } = process;

        public static Terminal Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var a in args) info.ArgumentList.Add(a);
            var terminal = new Terminal(new Process { StartInfo = info });
            // Output and error lines arrive on pool threads, so both handlers and Text lock the
            // same list. A null Data marks the end of a stream and is skipped.
            terminal.Process.OutputDataReceived += (_, e) => { lock (terminal._lines) if (e.Data is not null) terminal._lines.Add(e.Data); };
            terminal.Process.ErrorDataReceived += (_, e) => { lock (terminal._lines) if (e.Data is not null) terminal._lines.Add(e.Data); };
            terminal.Process.Start();
            terminal.Process.BeginOutputReadLine();
            terminal.Process.BeginErrorReadLine();
            return terminal;
        }

        public string Text { get { lock (_lines) return string.Join("\n", _lines); } }

        public Match WaitFor(string pattern)
        {
            var deadline = DateTime.UtcNow + Patience;
            // Rematches all collected text every 50 ms, so a line printed before the call can
            // match, and the first match wins. For example, with two requests shown, "Request
            // (\w+) from" returns the first request's id.
            for (; DateTime.UtcNow < deadline; Thread.Sleep(50))
                if (Regex.Match(Text, pattern) is { Success: true } m) return m;
            throw new TimeoutException($"No \"{pattern}\" in:\n{Text}");
        }

        public void Type(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

        public int Exit()
        {
            // The untimed WaitForExit after the timed one also waits for the redirected streams to
            // be read to their end, so Text holds the last lines before the asserts run.
            Assert.True(Process.WaitForExit(Patience), "still running:\n" + Text);
            Process.WaitForExit();
            return Process.ExitCode;
        }

        public void Dispose() { if (!Process.HasExited) Process.Kill(true); Process.Dispose(); }
    }

    private Terminal Service(params string[] args)
    {
        var service = Track(Terminal.Start("ParentGateService.dll", args));
        service.WaitFor("listening");
        return service;
    }

    private Terminal AskAdmin(params string[] args) => Track(Terminal.Start("askadmin.dll", args));

    private Terminal Track(Terminal terminal) { _started.Add(terminal); return terminal; }

    private static string NewRequestId(Terminal service) => service.WaitFor(@"Request (\w+) from").Groups[1].Value;

    public void Dispose()
    {
        foreach (var terminal in _started) terminal.Dispose();
        // Deleted recursively, and only after every process is killed, since scripts and commands
        // write files here.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void An_approved_program_runs_and_askadmin_exits_0()
    {
        var service = Service();
        var script = Path.Combine(_dir, "make file.sh");
        var made = Path.Combine(_dir, "made by script");
        // Both the script path and its first argument contain spaces, and the argument ends in a
        // backslash. The made file must hold exactly that argument plus echo's newline, which
        // shows the arguments passed from askadmin to the script unchanged.
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$2\"\n");
        // The script is started directly as the program, so it needs its execute bit.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var askadmin = AskAdmin("--reason", "homework", script, @"two words\", made);
        // "Mum" is the decider's name, which askadmin is expected to print.
        service.Type($"approve {NewRequestId(service)} Mum");

        Assert.Equal(0, askadmin.Exit());
        Assert.Contains("Approved by Mum", askadmin.Text);
        Assert.Equal("two words\\\n", File.ReadAllText(made));
    }

    [Fact]
    public void A_denied_command_prints_the_reason_and_exits_1()
    {
        var service = Service();
        var askadmin = AskAdmin("--cmd", "echo", "hi");
        service.Type($"deny {NewRequestId(service)} not on a school night");

        Assert.Equal(1, askadmin.Exit());
        Assert.Contains("Parent said no: “not on a school night”", askadmin.Text);
    }

    [Fact]
    public void The_offline_code_rejects_a_wrong_answer_and_approves_the_right_one()
    {
        var service = Service();
        var made = Path.Combine(_dir, "offline");
        // Single quotes suit the Unix shell the command runs in. The file it makes proves the
        // command ran after the offline approval.
        var askadmin = AskAdmin("--cmd", $"echo yes > '{made}'");
        var answer = service.WaitFor(@"answer (\d{4}-\d{4})").Groups[1].Value;
        askadmin.WaitFor("type the code");

        // Any code other than the printed answer is wrong: 1111-1111 when the answer is 0000-0000,
        // otherwise 0000-0000.
        askadmin.Type(answer == "0000-0000" ? "1111-1111" : "0000-0000");
        // One wrong try out of three leaves 2.
        askadmin.WaitFor("isn't right. 2 tries left");
        askadmin.Type(answer);

        Assert.Equal(0, askadmin.Exit());
        Assert.True(File.Exists(made));
    }

    [Fact]
    public void Ctrl_C_cancels_the_waiting_request_and_exits_2()
    {
        var service = Service();
        var askadmin = AskAdmin("--cmd", "echo", "hi");
        var id = NewRequestId(service);
        askadmin.WaitFor("Ctrl\\+C to cancel");

        // Sends SIGINT, the signal Ctrl+C gives, through the kill command.
        Process.Start("kill", ["-INT", askadmin.Process.Id.ToString()]).WaitForExit();

        Assert.Equal(2, askadmin.Exit());
        Assert.Contains("Cancelled.", askadmin.Text);
        service.WaitFor($"Request {id}: cancelled");
    }

    [Fact]
    public void A_second_request_while_one_waits_is_refused_and_the_first_expires()
    {
        // An 8-second lifetime lets the first request expire well within Patience.
        Service("--lifetime", "8");
        var first = AskAdmin("--cmd", "echo", "first");
        first.WaitFor("Waiting for an answer");

        var second = AskAdmin("--cmd", "echo", "second");
        // The same user asks again while the first request waits, so the submit is refused with
        // "pending" and askadmin exits 3.
        Assert.Equal(3, second.Exit());
        Assert.Contains("pending", second.Text);

        Assert.Equal(2, first.Exit());
        Assert.Contains("No parent answered in time", first.Text);
    }

    [Fact]
    public void Without_the_service_askadmin_says_so_and_exits_3()
    {
        var askadmin = AskAdmin("--cmd", "echo", "hi");
        Assert.Equal(3, askadmin.Exit());
        Assert.Contains("Can't reach ParentGate", askadmin.Text);
    }
}
