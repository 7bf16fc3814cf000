/*
 * The constructor starts AcceptLoop in the background, and each accepted WebSocket gets its own
 * ReceiveLoop task. A refused request is answered with 401 and closed. A handshake frame is
 * answered with a handshake_ack that echoes its WinClientId and StructureId. SendAsync writes to
 * the most recently accepted socket, so it needs a connection first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace RelayClient.Tests;

/// <summary>
/// A WebSocket server on loopback for the connection tests: answers the handshake with a
/// handshake_ack, or refuses every request, and keeps each frame it receives.
/// </summary>
public sealed class RelayServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private WebSocket? _socket;

    public string Uri { get; }
    public bool Refuse { get; init; }
    /// <summary>
    /// Incremented with Interlocked by the accept loop, refused requests included.
    /// </summary>
    public int Requests;
    /// <summary>
    /// Holds only the latest request's Authorization header, since each request overwrites it.
    /// </summary>
    public string? Authorization;
    /// <summary>
    /// Concurrent because receive loops enqueue while tests read.
    /// </summary>
    public readonly ConcurrentQueue<JsonNode> Frames = new();

    public RelayServer()
    {
        int port = TestEnvironment.FreePort();
        Uri = $"ws://127.0.0.1:{port}/ws/";
        // The listener prefix uses http while clients connect with ws to the same host, port and
        // path.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>
    /// Returns the first queued frame whose Type matches, or null.
    /// </summary>
    public JsonNode? Frame(string type) => Frames.FirstOrDefault(f => (string?)f["Type"] == type);

    public Task SendAsync(JsonObject frame)
        => _socket!.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            Interlocked.Increment(ref Requests);
            Authorization = context.Request.Headers["Authorization"];
            if (Refuse)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                continue;
            }
            // Replaces the previous socket, so SendAsync targets the newest connection.
            _socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _ = Task.Run(() => ReceiveLoop(_socket));
        }
    }

    private async Task ReceiveLoop(WebSocket socket)
    {
        var buffer = new byte[65536];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // A close message ends the loop without a reply.
            if (result.MessageType == WebSocketMessageType.Close) return;
            // Each receive is parsed as one complete JSON frame from the bytes actually read.
            var frame = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count))!;
            Frames.Enqueue(frame);
            if ((string?)frame["Type"] == "handshake")
                await SendAsync(new JsonObject
                {
                    ["Type"] = "handshake_ack",
                    ["CorrelationId"] = "corr-1",
                    ["WinClientId"] = (string?)frame["WinClientId"],
                    ["StructureId"] = (string?)frame["StructureId"]
                });
        }
    }

    public void Dispose() => _listener.Close();
}
