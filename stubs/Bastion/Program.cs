// Stand-in for the relay server ("bastion") that RelayClient connects to, for trying the program
// on this machine; it is not the real server. Bound to 127.0.0.1 on --port (default 5080):
//   /ws            WebSocket: needs a bearer token, answers the handshake, prints each frame received
//   POST /send     body: a DataStreamMessage, sent to the connected client as a business frame
//   /version.json  update description of the installer below, with its real SHA-256
//   /installer     the installer file (InstallerFile in appsettings.json)
// It is also a TCP device on DevicePort that answers each chunk it reads with the same bytes.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
int port = config.GetValue("port", 5080);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

var app = builder.Build();
app.UseWebSockets();

WebSocket? client = null;
JsonNode? session = null;
var sendLock = new SemaphoreSlim(1, 1);

async Task SendAsync(WebSocket socket, JsonObject frame)
{
    var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
    await sendLock.WaitAsync();
    try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { sendLock.Release(); }
}

async Task<string?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[8192];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
    }
    while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}

app.Map("/ws", async (HttpContext context) =>
{
    string auth = context.Request.Headers.Authorization.ToString();
    if (!context.WebSockets.IsWebSocketRequest || !auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length)
    {
        Console.WriteLine("refused: no bearer token");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    client = socket;
    Console.WriteLine("client connected");
    try
    {
        while (await ReceiveAsync(socket) is { } text)
        {
            Console.WriteLine(text);
            var frame = JsonNode.Parse(text);
            if (frame?["Type"]?.GetValue<string>() != "handshake") continue;

            session = new JsonObject
            {
                ["CorrelationId"] = Guid.NewGuid().ToString(),
                ["WinClientId"] = frame["WinClientId"]?.GetValue<string>(),
                ["StructureId"] = frame["StructureId"]?.GetValue<string>()
            };
            var ack = (JsonObject)session.DeepClone();
            ack.Insert(0, "Type", "handshake_ack");
            await SendAsync(socket, ack);
        }
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }
    catch (WebSocketException ex)
    {
        Console.WriteLine($"connection lost: {ex.Message}");
    }
    Console.WriteLine("client disconnected");
});

app.MapPost("/send", async (HttpContext context) =>
{
    var payload = await JsonNode.ParseAsync(context.Request.Body);
    if (client is not { State: WebSocketState.Open } socket || session == null)
        return Results.NotFound("no client connected");

    var frame = (JsonObject)session.DeepClone();
    frame.Insert(0, "Type", "business");
    frame["RawPayload"] = payload;
    await SendAsync(socket, frame);
    return Results.Ok();
});

string installer = Path.Combine(AppContext.BaseDirectory, config["InstallerFile"]!);

app.MapGet("/version.json", () => Results.Json(new
{
    Version = config["UpdateVersion"],
    ReleaseNotes = config["ReleaseNotes"],
    Force = config.GetValue<bool>("UpdateForce"),
    DownloadUrl = $"http://127.0.0.1:{port}/installer",
    Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)))
}, new JsonSerializerOptions()));

app.MapGet("/installer", () => Results.File(installer, "application/octet-stream"));

var device = new TcpListener(IPAddress.Loopback, config.GetValue("DevicePort", 9100));
device.Start();
Console.WriteLine($"TCP device (echo) on {device.LocalEndpoint}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var connection = await device.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (connection)
            {
                var stream = connection.GetStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    Console.WriteLine($"device received {read} bytes, echoing them");
                    await stream.WriteAsync(buffer.AsMemory(0, read));
                }
            }
        });
    }
});

app.Run();
