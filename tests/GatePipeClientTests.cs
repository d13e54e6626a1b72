/*
 * Checks GatePipeClient against a bare NamedPipeServerStream on Protocol.PipeName. CallAsync must
 * skip a status line and return the reply, ReadAsync must give null once the server hangs up, and
 * ConnectAsync must time out when nobody listens. These tests and AskAdminTests share the "pipe"
 * collection, which disables parallel runs so their servers don't overlap on the one pipe name.
 */
using System.IO.Pipes;
using ParentGate.Core;
using Xunit;

namespace ParentGate.Tests;

/// <summary>Every test that listens on, or needs nobody on, the ParentGate pipe.</summary>
[CollectionDefinition("pipe", DisableParallelization = true)]
public class PipeCollection { }

[Collection("pipe")]
public class GatePipeClientTests
{
    [Fact]
    public async Task CallAsync_returns_the_reply_that_follows_a_status()
    {
        // One server instance only, so the client can connect to nothing but this test's server.
        await using var server = new NamedPipeServerStream(Protocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var reader = new StreamReader(server);
            var writer = new StreamWriter(server) { AutoFlush = true };
            var request = Json.Deserialize<IpcRequest>((await reader.ReadLineAsync())!)!;
            await writer.WriteLineAsync("""{"op":"status","id":"r1","state":"approved"}""");
            // The reply's id echoes the request's op, so the assert on "hello" proves the server
            // read what CallAsync sent. The status line written first must be passed over.
            await writer.WriteLineAsync($$"""{"op":"reply","ok":true,"id":"{{request.Op}}","phonesOnline":2}""");
        });

        await using var client = new GatePipeClient();
        await client.ConnectAsync(5000);
        var reply = await client.CallAsync(new IpcRequest { Op = "hello" });
        await serving;

        Assert.Equal("reply", reply.Op);
        Assert.Equal("hello", reply.Id);
        Assert.Equal(2, reply.PhonesOnline);
    }

    [Fact]
    public async Task ReadAsync_gives_null_when_the_service_hangs_up()
    {
        var server = new NamedPipeServerStream(Protocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = server.WaitForConnectionAsync();
        await using var client = new GatePipeClient();
        await client.ConnectAsync(5000);
        await serving;
        // Disposing the server end closes the pipe, so the client's next read meets the end of the
        // stream.
        await server.DisposeAsync();

        Assert.Null(await client.ReadAsync());
    }

    [Fact]
    public async Task ConnectAsync_fails_with_nothing_listening()
    {
        await using var client = new GatePipeClient();
        // With no server, a 200 ms limit must end in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => client.ConnectAsync(200));
    }
}
