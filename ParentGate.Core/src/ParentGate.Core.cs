using System;
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ParentGate.Core;

/// <summary>
/// Finds a newer release from a signed manifest. CheckAsync never throws: every failure,
/// cancellation included, gives null.
/// </summary>
public sealed class UpdateCheck
{
	public const string ManifestPublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdPHHuHalsXdW1MkLs7ac88uuWUPLFYPZ0U6Wn8UwRKgey6EwJ9vI7pnUtSb51j2KQS+q9nDkjikehcUR5SFULQ==";

	public const string DownloadBase = "https://downloads.example/parentgate/windows/";

	public const string SignatureSuffix = ".sig";

	private const int MaxManifestBytes = 65536;

	private const int MaxSignatureFileBytes = 1024;

	private readonly Func<Uri, CancellationToken, Task<byte[]?>> _fetch;

	private readonly byte[]? _publicKeySpki;

	private readonly string? _downloadBase;

	public UpdateCheck(Func<Uri, CancellationToken, Task<byte[]?>> fetch)
		: this(fetch, ManifestPublicKeySpki.Length == 0 ? null : Convert.FromBase64String(ManifestPublicKeySpki), DownloadBase)
	{
	}

	/// <summary>
	/// A null key turns the check off. A null downloadBase lets the download be any HTTPS address.
	/// </summary>
	public UpdateCheck(Func<Uri, CancellationToken, Task<byte[]?>> fetch, byte[]? publicKeySpki, string? downloadBase = null)
	{
		_fetch = fetch;
		_publicKeySpki = publicKeySpki;
		_downloadBase = downloadBase;
	}

	public async Task<UpdateInfo?> CheckAsync(string manifestUrl, string currentVersion, CancellationToken ct = default(CancellationToken))
	{
		if (string.IsNullOrWhiteSpace(manifestUrl))
		{
			return null;
		}
		if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
		{
			Log.Warn("Update check: ignoring a non-HTTPS manifest URL.");
			return null;
		}
		// Without a key nothing is fetched.
		if (_publicKeySpki == null)
		{
			Log.Info("Update check skipped: this build has no manifest signing key.");
			return null;
		}
		try
		{
			// Both files are fetched before any check. A null from the fetch counts as a missing
			// file and fails verification.
			byte[] manifest = await _fetch(uri, ct);
			byte[] signatureFile = await _fetch(SignatureUri(uri), ct);
			if (!VerifySignature(manifest, signatureFile, _publicKeySpki))
			{
				Log.Warn("Update check: the manifest's signature is missing or invalid; ignoring it.");
				return null;
			}
			// The signature covers the bytes as fetched, so a leading BOM is stripped only after
			// verifying.
			return Evaluate(currentVersion, Encoding.UTF8.GetString(manifest).TrimStart('\ufeff'), _downloadBase);
		}
		catch (Exception ex)
		{
			Log.Info("Update check skipped: " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// The signature sits beside the manifest: path "/a/latest.json" becomes "/a/latest.json.sig",
	/// with host and query kept.
	/// </summary>
	public static Uri SignatureUri(Uri manifestUri)
	{
		return new UriBuilder(manifestUri)
		{
			Path = manifestUri.AbsolutePath + SignatureSuffix
		}.Uri;
	}

	public static bool VerifySignature(byte[]? manifest, byte[]? signatureFile, byte[] publicKeySpki)
	{
		// The size caps (64 KiB manifest, 1 KiB signature file) are checked before any parsing. An
		// empty file fails too.
		if (manifest == null || manifest.Length == 0 || manifest.Length > MaxManifestBytes || signatureFile == null || signatureFile.Length == 0 || signatureFile.Length > MaxSignatureFileBytes)
		{
			return false;
		}
		try
		{
			// The signature file is base64 text of a DER signature. Whitespace around it is
			// allowed.
			byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(signatureFile).Trim());
			using ECDsa ecdsa = ECDsa.Create();
			ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out var bytesRead);
			// The key must fill the whole buffer and be a 256-bit curve key, or verification
			// fails.
			if (bytesRead != publicKeySpki.Length || ecdsa.KeySize != 256)
			{
				return false;
			}
			return ecdsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
		}
		catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
		{
			return false;
		}
	}

	/// <summary>
	/// Checks no signature itself; CheckAsync calls it only after VerifySignature passes. Any
	/// reason to refuse gives null.
	/// </summary>
	public static UpdateInfo? Evaluate(string currentVersion, string? manifestJson, string? downloadBase = null)
	{
		if (string.IsNullOrWhiteSpace(manifestJson))
		{
			return null;
		}
		UpdateManifest updateManifest;
		try
		{
			updateManifest = Json.Deserialize<UpdateManifest>(manifestJson);
		}
		catch
		{
			return null;
		}
		if (updateManifest == null || !Version.TryParse(updateManifest.Version, out Version latest) || !Version.TryParse(currentVersion, out Version current))
		{
			return null;
		}
		// Missing parts compare lower: "1.0.1" beats "1.0.0", and "1.0.0" beats "1.0".
		if (latest <= current)
		{
			return null;
		}
		// The download itself must be absolute HTTPS, whatever the base.
		if (!Uri.TryCreate(updateManifest.Url, UriKind.Absolute, out Uri url) || url.Scheme != Uri.UriSchemeHttps)
		{
			return null;
		}
		if (!string.IsNullOrWhiteSpace(downloadBase) && !IsUnder(url, downloadBase))
		{
			return null;
		}
		// Absent Notes and Sha256 become "". Url is returned as the manifest wrote it.
		return new UpdateInfo(latest, updateManifest.Notes ?? "", updateManifest.Url, updateManifest.Sha256 ?? "");
	}

	private static bool IsUnder(Uri url, string downloadBase)
	{
		if (!Uri.TryCreate(downloadBase.Trim(), UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
		{
			return false;
		}
		// The prefix always ends in "/", so base path "/a/b" matches "/a/b/x.msi" but not
		// "/a/b-old/x.msi". The host is compared without case and the path with it, and the port
		// must match.
		string prefix = (uri.AbsolutePath.EndsWith('/') ? uri.AbsolutePath : (uri.AbsolutePath + "/"));
		return string.Equals(url.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && url.Port == uri.Port && url.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal);
	}
}

/// <summary>
/// Turns a WebSocket into a byte stream. Each write is one binary message, and a received message
/// is handed out over as many reads as the buffer size needs.
/// </summary>
public sealed class WebSocketTransport : IPacketTransport, IDisposable
{
	private readonly ClientWebSocket _ws;

	private int _leftoverPos;

	private byte[] _leftover = Array.Empty<byte>();

	public WebSocketTransport(ClientWebSocket ws)
	{
		_ws = ws;
	}

	public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct)
	{
		await _ws.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct)
	{
		// Returns 0 without receiving, as a stream does for an empty buffer.
		if (buffer.IsEmpty)
		{
			return 0;
		}
		// Loops because a message may hold zero bytes. 0 is returned only once the socket has
		// ended.
		while (_leftoverPos >= _leftover.Length)
		{
			// After our close is sent, the peer's frames can still arrive, so CloseSent still
			// reads.
			if (_ws.State != WebSocketState.Open && _ws.State != WebSocketState.CloseSent)
			{
				return 0;
			}
			byte[]? message = await ReceiveMessageAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			if (message == null)
			{
				return 0;
			}
			_leftover = message;
			_leftoverPos = 0;
		}
		// A 100-byte message read with a 64-byte buffer gives 64 bytes now and 36 on the next
		// call.
		int count = Math.Min(buffer.Length, _leftover.Length - _leftoverPos);
		_leftover.AsSpan(_leftoverPos, count).CopyTo(buffer.Span);
		_leftoverPos += count;
		return count;
	}

	private async Task<byte[]?> ReceiveMessageAsync(CancellationToken ct)
	{
		// Messages longer than the 64 KiB chunk are joined in the MemoryStream.
		byte[] chunk = ArrayPool<byte>.Shared.Rent(65536);
		try
		{
			using MemoryStream ms = new MemoryStream();
			while (true)
			{
				ValueWebSocketReceiveResult result;
				try
				{
					result = await _ws.ReceiveAsync(chunk.AsMemory(), ct).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (WebSocketException)
				{
					// A socket error reads as end of stream. Cancellation still propagates.
					return null;
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				// A close frame ends the stream, and the bytes of an unfinished message are
				// dropped.
				if (result.MessageType == WebSocketMessageType.Close)
				{
					break;
				}
				ms.Write(chunk, 0, result.Count);
				if (result.EndOfMessage)
				{
					return ms.ToArray();
				}
			}
			return null;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(chunk);
		}
	}

	public void Dispose()
	{
		try
		{
			_ws.Dispose();
		}
		catch
		{
		}
	}
}

public enum EntitlementState
{
	None,
	Valid,
	Expired
}

/// <summary>
/// ReadAsync returns 0 at end of stream, as WebSocketTransport does.
/// </summary>
public interface IPacketTransport : IDisposable
{
	ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct);

	ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);
}

/// <summary>
/// These are wire values. askadmin writes the same strings as literals, so changing one here alone
/// breaks the match.
/// </summary>
public static class RequestKinds
{
	public const string Program = "program";

	public const string Command = "command";
}

public static class RuleKinds
{
	public const string Publisher = "publisher";

	public const string Hash = "hash";
}

public static class Shells
{
	public const string Cmd = "cmd";

	public const string PowerShell = "powershell";
}
