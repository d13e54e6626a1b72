/*
 * Builds and reads the command line that relaunches this executable with "--run" and a target
 * program, and writes Windows shortcut files that carry it. Create uses RunArguments to fill each
 * shortcut's arguments, and Parse reverses that at startup to recover the program and its
 * arguments.
 */
using System.IO;
using System.Text;

namespace ParentGate.App;

public static class ParentGateShortcut
{
    /// <summary>
    /// Arguments are Base64 over UTF-8 so that quotes and spaces survive inside the shortcut's
    /// command line, and empty args leave out --args64. For example, C:\a.exe with args "x" gives
    /// --run "C:\a.exe" --args64 eA==.
    /// </summary>
    public static string RunArguments(string program, string args)
        => "--run \"" + program + "\"" + (args.Length > 0 ? " --args64 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args)) : "");

    /// <summary>Extracts a pending shortcut request from command-line arguments, if any.</summary>
    public static (string program, string args)? Parse(string[] commandLine)
    {
        var runIndex = Array.IndexOf(commandLine, "--run");
        // "--run" must be followed by a value, or there is no request.
        if (runIndex < 0 || runIndex + 1 >= commandLine.Length) return null;
        var argsIndex = Array.IndexOf(commandLine, "--args64");
        var args = "";
        // Malformed Base64 is ignored, so args stays empty but the program is still returned.
        if (argsIndex >= 0 && argsIndex + 1 < commandLine.Length)
            try { args = Encoding.UTF8.GetString(Convert.FromBase64String(commandLine[argsIndex + 1])); }
            catch (FormatException) { }
        return (commandLine[runIndex + 1], args);
    }

    /// <summary>Writes a real .lnk (via the WScript.Shell COM object) to the
    /// desktop and Start menu that launches the program through ParentGate.</summary>
    public static string Create(string program, string args, string name)
    {
        var fileName = Sanitize(name + " (ParentGate)") + ".lnk";
        string[] folders = [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
        ];
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        var written = 0;
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(folder);
            dynamic link = shell.CreateShortcut(Path.Combine(folder, fileName));
            // The shortcut starts this executable rather than the program itself, and the program
            // is reached only through the arguments.
            link.TargetPath = Environment.ProcessPath;
            link.Arguments = RunArguments(program, args);
            link.WorkingDirectory = Path.GetDirectoryName(program) ?? "";
            link.IconLocation = program + ",0";
            link.Description = "Run " + name + " through ParentGate";
            link.Save();
            written++;
        }
        return written == 2 ? "your desktop and Start menu" : "your desktop";
    }

    public static string NameFor(string path) => Path.GetFileNameWithoutExtension(path);

    private static string Sanitize(string name)
    {
        // Each invalid character becomes a space before trimming, so "a/b" yields "a b
        // (ParentGate)".
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, ' ');
        return name.Trim();
    }
}
