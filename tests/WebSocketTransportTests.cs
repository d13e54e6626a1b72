/*
 * Runs a loopback HttpListener that accepts one WebSocket, sends an 11-byte binary message and
 * closes its output, while the client reads the message through WebSocketTransport with a 4-byte
 * buffer.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using ParentGate.Core;
using Xunit;

namespace ParentGate.Tests;

public class WebSocketTransportTests
{
    [Fact]
    public async Task Reads_a_message_through_a_smaller_buffer_then_0_once_closed()
    {
        // Binding to port 0 lets the operating system pick a free port, and the probe stops so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await ws.SendAsync(Encoding.ASCII.GetBytes("hello world"), WebSocketMessageType.Binary, true, default);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        });

        var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), default);
        using var transport = new WebSocketTransport(client);
        var buffer = new byte[4];
        var read = new StringBuilder();
        // With 11 bytes and a 4-byte buffer, the test expects several partial reads, such as 4, 4
        // and 3, which are appended until all 11 characters have arrived.
        for (var n = 0; read.Length < 11; read.Append(Encoding.ASCII.GetString(buffer, 0, n)))
        {
            n = await transport.ReadAsync(buffer, default);
            Assert.InRange(n, 1, 4);
        }

        Assert.Equal("hello world", read.ToString());
        // After the server's close, one more read is expected to return 0.
        Assert.Equal(0, await transport.ReadAsync(buffer, default));
        // Awaiting the server task raises any exception thrown while it was serving.
        await serving;
    }
}
