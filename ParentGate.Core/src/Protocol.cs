using System;
using System.Collections.Generic;

namespace ParentGate.Core;

public static class Protocol
{
	public const string AppVersion = "1.0.0";

	/// <summary>The local named pipe the ParentGate service listens on.</summary>
	public const string PipeName = "ParentGate";
}

public static class UnixTime
{
	/// <summary>
	/// UTC milliseconds since the Unix epoch.
	/// </summary>
	public static long NowMs
	{
		get
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}
	}
}

public static class RequestStates
{
	public const string Approved = "approved";

	public const string Launched = "launched";

	public const string Failed = "failed";

	public const string Denied = "denied";

	public const string Expired = "expired";

	public const string Cancelled = "cancelled";

	/// <summary>
	/// "approved" is left out because launched or failed still follows it. An unknown state gives
	/// false.
	/// </summary>
	public static bool IsTerminal(string state)
	{
		return state is Launched or Failed or Denied or Expired or Cancelled;
	}
}

/// <summary>One message from a client to the service, a JSON line on the pipe.</summary>
public sealed class IpcRequest
{
	/// <summary>
	/// Nulls are left off the wire, so a request sends only the fields its Op sets.
	/// </summary>
	public string Op { get; set; } = "";

	public string? Id { get; set; }

	public string? Reason { get; set; }

	public string? Kind { get; set; }

	public string? Path { get; set; }

	public string? Args { get; set; }

	public string? Shell { get; set; }

	public string? Command { get; set; }

	public string? WorkingDir { get; set; }

	public string? Code { get; set; }
}

/// <summary>One message from the service: the "reply" to a request, or a "status" as a request moves on.</summary>
public sealed class IpcReply
{
	/// <summary>
	/// Defaults to "reply", so a reply needs no Op, but a status message must set "status".
	/// </summary>
	public string Op { get; set; } = "reply";

	/// <summary>
	/// This is false unless set, so a refusal needs only Error.
	/// </summary>
	public bool Ok { get; set; }

	public string? Error { get; set; }

	public string? Id { get; set; }

	public RequestInfo? Request { get; set; }

	public List<RequestInfo>? PendingRequests { get; set; }

	/// <summary>
	/// Numbers and flags are never null, so they are always written, as 0 or false in replies that
	/// don't use them.
	/// </summary>
	public int PhonesPaired { get; set; }

	public int PhonesOnline { get; set; }

	public bool AllowCommands { get; set; }

	public bool QuietNow { get; set; }

	public string? QuietUntil { get; set; }

	public string? Challenge { get; set; }

	public long ExpiresAt { get; set; }

	public int OfflineAttemptsLeft { get; set; }

	public List<HistoryEntry>? History { get; set; }

	public string? State { get; set; }

	public string? DecidedBy { get; set; }

	public string? Detail { get; set; }
}

/// <summary>A request as the service will really run it.</summary>
public sealed class RequestInfo
{
	public string Kind { get; set; } = "";

	public string? Path { get; set; }

	public string Args { get; set; } = "";

	public string? Shell { get; set; }

	public string? Command { get; set; }

	public FileFacts? File { get; set; }

	public string Summary { get; set; } = "";
}

/// <summary>What the service found out about the file a program request runs.</summary>
public sealed class FileFacts
{
	/// <summary>"valid" (with <see cref="Publisher"/>), "invalid", or anything else for unsigned.</summary>
	public string Signature { get; set; } = "";

	public string? Publisher { get; set; }
}

/// <summary>
/// Non-null defaults mean a field the JSON leaves out stays "" rather than null.
/// </summary>
public sealed class HistoryEntry
{
	public DateTimeOffset At { get; set; }

	public string User { get; set; } = "";

	public string What { get; set; } = "";

	public string Reason { get; set; } = "";

	public string State { get; set; } = "";

	public string DecidedBy { get; set; } = "";

	public string Detail { get; set; } = "";
}
