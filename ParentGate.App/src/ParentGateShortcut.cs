namespace ParentGate.App;

public static class ParentGateShortcut
{
    public static string RunArguments(string program, string args)
        => "--run \"" + program + "\"" + (args.Length > 0 ? " --args64 " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(args)) : "");

    /// <summary>Extracts a pending shortcut request from command-line arguments, if any.</summary>
    public static (string program, string args)? Parse(string[] commandLine)
    {
        var runIndex = System.Array.IndexOf(commandLine, "--run");
        if (runIndex < 0 || runIndex + 1 >= commandLine.Length) return null;
        var argsIndex = System.Array.IndexOf(commandLine, "--args64");
        var args = "";
        if (argsIndex >= 0 && argsIndex + 1 < commandLine.Length)
            try { args = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(commandLine[argsIndex + 1])); }
            catch (System.FormatException) { }
        return (commandLine[runIndex + 1], args);
    }

    /// <summary>Writes a real .lnk (via the WScript.Shell COM object) to the
    /// desktop and Start menu that launches the program through ParentGate.</summary>
    public static string Create(string program, string args, string name)
    {
        var fileName = Sanitize(name + " (ParentGate)") + ".lnk";
        string[] folders = [
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), "Programs"),
        ];
        var shellType = System.Type.GetTypeFromProgID("WScript.Shell") ?? throw new System.InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = System.Activator.CreateInstance(shellType)!;
        var written = 0;
        foreach (var folder in folders)
        {
            System.IO.Directory.CreateDirectory(folder);
            dynamic link = shell.CreateShortcut(System.IO.Path.Combine(folder, fileName));
            link.TargetPath = System.Environment.ProcessPath;
            link.Arguments = RunArguments(program, args);
            link.WorkingDirectory = System.IO.Path.GetDirectoryName(program) ?? "";
            link.IconLocation = program + ",0";
            link.Description = "Run " + name + " through ParentGate";
            link.Save();
            written++;
        }
        return written == 2 ? "your desktop and Start menu" : "your desktop";
    }

    public static string NameFor(string path) => System.IO.Path.GetFileNameWithoutExtension(path);

    private static string Sanitize(string name)
    {
        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(invalid, ' ');
        return name.Trim();
    }
}
