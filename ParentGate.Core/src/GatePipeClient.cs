using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ParentGate.Core;

/// <summary>
/// The client end of the ParentGate service's pipe, shared by every front end: one JSON message a
/// line each way. The service answers each request with one "reply", in order, and pushes "status"
/// messages between them as a request moves on.
/// </summary>
public sealed class GatePipeClient : IAsyncDisposable
{
	/// <summary>
	/// "." is this machine. Asynchronous lets the awaited pipe reads and writes run without
	/// blocking a thread.
	/// </summary>
	private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

	/// <summary>
	/// Keeps whole lines from interleaving when a background task and another caller send at once.
	/// Reads take no lock, so only one reader may run at a time.
	/// </summary>
	private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

	private StreamReader? _reader;

	private StreamWriter? _writer;

	public async Task ConnectAsync(int timeoutMs, CancellationToken ct = default(CancellationToken))
	{
		await _pipe.ConnectAsync(timeoutMs, ct).ConfigureAwait(continueOnCapturedContext: false);
		// No byte-order mark, so the first JSON line on the pipe starts with its brace.
		UTF8Encoding utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
		_reader = new StreamReader(_pipe, utf8);
		_writer = new StreamWriter(_pipe, utf8);
	}

	/// <summary>Writes one request and returns; what the service says comes through <see cref="ReadAsync"/>.</summary>
	public async Task SendAsync(IpcRequest request, CancellationToken ct = default(CancellationToken))
	{
		StreamWriter writer = _writer ?? throw new InvalidOperationException("Not connected.");
		await _writeLock.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Serialize writes no raw line breaks, so one request is exactly one line.
			await writer.WriteLineAsync(Json.Serialize(request).AsMemory(), ct).ConfigureAwait(continueOnCapturedContext: false);
			// The writer buffers, and without the flush the service would not see the line.
			await writer.FlushAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <summary>The next message from the service, or null when it has closed the pipe.</summary>
	public async Task<IpcReply?> ReadAsync(CancellationToken ct = default(CancellationToken))
	{
		StreamReader reader = _reader ?? throw new InvalidOperationException("Not connected.");
		string? line = await reader.ReadLineAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		return line == null ? null : Json.Deserialize<IpcReply>(line);
	}

	/// <summary>Sends a request and returns its reply, past any status messages that come first.</summary>
	public async Task<IpcReply> CallAsync(IpcRequest request, CancellationToken ct = default(CancellationToken))
	{
		await SendAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
		// Status messages that come before the reply are dropped here. A caller that needs them
		// uses SendAsync and ReadAsync instead.
		while (true)
		{
			IpcReply reply = (await ReadAsync(ct).ConfigureAwait(continueOnCapturedContext: false)) ?? throw new IOException("ParentGate closed the connection.");
			if (reply.Op == "reply")
			{
				return reply;
			}
		}
	}

	/// <summary>Connects, asks once and disconnects.</summary>
	public static async Task<IpcReply> OneShotAsync(IpcRequest request, CancellationToken ct = default(CancellationToken))
	{
		await using GatePipeClient client = new GatePipeClient();
		// Throws TimeoutException when no service answers within 3 seconds.
		await client.ConnectAsync(3000, ct).ConfigureAwait(continueOnCapturedContext: false);
		return await client.CallAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async ValueTask DisposeAsync()
	{
		// Disposing the pipe also closes the stream under the reader and writer.
		await _pipe.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
		_writeLock.Dispose();
	}
}
