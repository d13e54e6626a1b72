using System.Linq;

namespace ParentGate.Core;

/// <summary>
/// The eight-digit codes read over the phone when the parent's phone can't get the request:
/// the child reads out the challenge, the parent's app gives back the answer.
/// </summary>
public static class OfflineCode
{
	private const int Digits = 8;

	/// <summary>"12345678" as "1234-5678", easier to read aloud.</summary>
	public static string Format(string code)
	{
		// Input that is not exactly eight characters comes back unchanged.
		return code.Length == Digits ? code.Substring(0, 4) + "-" + code.Substring(4) : code;
	}

	/// <summary>What the user typed as the eight digits, or null when it isn't eight digits.</summary>
	public static string? Normalize(string? typed)
	{
		// Hyphens and whitespace are dropped, so "1234 - 5678" gives "12345678". Letters or
		// non-ASCII digits give null.
		string digits = new string((typed ?? "").Where((char c) => c != '-' && !char.IsWhiteSpace(c)).ToArray());
		return digits.Length == Digits && digits.All(char.IsAsciiDigit) ? digits : null;
	}
}
