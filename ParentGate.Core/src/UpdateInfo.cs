/*
 * An update as a typed record, and as a manifest whose four string fields may each be null.
 */
using System;

namespace ParentGate.Core;

public sealed record UpdateInfo(Version Version, string Notes, string Url, string Sha256);

public sealed class UpdateManifest
{
	public string? Version { get; set; }

	public string? Url { get; set; }

	public string? Notes { get; set; }

	public string? Sha256 { get; set; }
}
