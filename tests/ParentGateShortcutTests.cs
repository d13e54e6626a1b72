/*
 * Checks that a program path and its arguments survive RunArguments, a Windows-style split and
 * then Parse, and that Parse falls back to empty arguments when args64 is missing or bad.
 */
using System.Text.RegularExpressions;
using ParentGate.App;
using Xunit;

namespace ParentGate.Tests;

public class ParentGateShortcutTests
{
    /// <summary>The shortcut's argument string as Windows hands it to Main: quoted parts kept whole.</summary>
    private static string[] CommandLine(string arguments) =>
        Regex.Matches(arguments, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();

    [Fact]
    public void Parse_gives_back_what_RunArguments_wrote()
    {
        const string program = @"C:\Program Files\My Game\setup.exe";
        // Embedded double quotes, spaces and a single-quoted token are used so that the arguments
        // must come back character for character.
        const string args = "/dir \"C:\\Games\\My Game\" --quiet 'x'";

        Assert.Equal((program, args), ParentGateShortcut.Parse(CommandLine(ParentGateShortcut.RunArguments(program, args))));
    }

    /// <summary>
    /// The first case has no --args64 at all, and the second has a value that is not valid Base64.
    /// </summary>
    [Theory]
    [InlineData("--run", "C:\\a.exe")]
    [InlineData("--run", "C:\\a.exe", "--args64", "not base64!")]
    public void Parse_gives_empty_arguments_without_good_args64(params string[] commandLine) =>
        Assert.Equal(("C:\\a.exe", ""), ParentGateShortcut.Parse(commandLine));
}
