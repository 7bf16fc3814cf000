/*
 * Runs the client end to end. Each test builds the host through Program.BuildHost, writes settings
 * that point at a RelayServer, starts the host, and then polls the ConnectionManager status and
 * the frames the server recorded. The three tests cover the handshake and heartbeats, a business
 * frame relayed to a loopback TCP listener and returned as business_ack, and refused connections
 * followed by ForceReconnect. The host is stopped and disposed after each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RelayClient.Connection;
using RelayClient.Settings;
using RelayClient.Settings.Interfaces;
using RelayClient.Startup;

namespace RelayClient.Tests;

/// <summary>
/// ConnectionManager as Program registers and the host starts it, against a relay server on
/// loopback.
/// </summary>
public sealed class ConnectionTests : IAsyncLifetime
{
    private IHost _host = null!;
    private ConnectionManager Manager => _host.Services.GetRequiredService<ConnectionManager>();

    private async Task StartAsync(RelayServer server)
    {
        // BuildHost has already read settings.json. The values below are saved afterwards but
        // before StartAsync starts the hosted ConnectionManager. SettingsService writes them to
        // the settings.json under LocalApplicationData.
        _host = Program.BuildHost([]);
        _host.Services.GetRequiredService<ISettingsService>().Save(new AppSettings
        {
            ServerUri = server.Uri,
            ClientID = "client-1",
            StructureId = "structure-1",
            JWTToken = "token-1"
        });
        await _host.StartAsync();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    [Fact]
    public async Task Connect_SendsTheHandshake_GoesConnected_ThenSendsHeartbeats()
    {
        using var server = new RelayServer();
        await StartAsync(server);

        await TestEnvironment.WaitUntil(() => Manager.CurrentStatus == "connected");
        var handshake = server.Frame("handshake")!;
        Assert.Equal("Bearer token-1", server.Authorization);
        Assert.Equal("client-1", (string?)handshake["WinClientId"]);
        Assert.Equal("structure-1", (string?)handshake["StructureId"]);
        Assert.Equal("1.0.0.0", handshake["Version"]!.GetValue<string>());

        await TestEnvironment.WaitUntil(() => server.Frame("heartbeat") != null);
        Assert.Equal("corr-1", (string?)server.Frame("heartbeat")!["CorrelationId"]);
    }

    [Fact]
    public async Task BusinessFrame_ReachesTheTcpDevice_AndItsReplyComesBackWithTheSessionId()
    {
        // Port 0 lets the system choose a free port, and the listener's ip:port text becomes the
        // DeviceId.
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        // The accept is already pending before the host starts, so the device is listening when
        // the business frame arrives.
        var received = EchoOnceAsync(device);
        using var server = new RelayServer();
        await StartAsync(server);
        await TestEnvironment.WaitUntil(() => Manager.CurrentStatus == "connected");

        // Data is given as base64 text because System.Text.Json reads byte arrays from base64; the
        // device should receive the five decoded bytes.
        await server.SendAsync(new JsonObject
        {
            ["Type"] = "business",
            ["RawPayload"] = new JsonObject
            {
                ["Session_Id"] = "s1",
                ["DeviceId"] = device.LocalEndpoint.ToString(),
                ["DeviceType"] = "tcp",
                ["Type"] = "binary",
                ["PayloadSize"] = 5,
                ["Data"] = Convert.ToBase64String("hello"u8)
            }
        });

        Assert.Equal("hello", await received.WaitAsync(TimeSpan.FromSeconds(10)));
        await TestEnvironment.WaitUntil(() => server.Frame("business_ack") != null);
        var reply = server.Frame("business_ack")!["RawPayload"]!;
        Assert.Equal("s1", (string?)reply["Session_Id"]);
        // The reply carries the echoed bytes, again in base64, under the session id of the
        // request.
        Assert.Equal(Convert.ToBase64String("hello"u8), (string?)reply["Data"]);
        device.Stop();
    }

    [Fact]
    public async Task RefusedConnection_StaysDisconnected_AndForceReconnectRetriesAtOnce()
    {
        using var server = new RelayServer { Refuse = true };
        await StartAsync(server);

        // After the second refusal the back-off is 2 s.
        await TestEnvironment.WaitUntil(() => server.Requests == 2);
        // Once the manager reports disconnected after two refusals, it is in its back-off wait,
        // and only ForceReconnect can bring a retry sooner.
        await TestEnvironment.WaitUntil(() => Manager.CurrentStatus == "disconnected");
        Manager.ForceReconnect();

        // The one-second limit is below the 2 s back-off, so a third request within it shows that
        // the wait was cut short.
        await TestEnvironment.WaitUntil(() => server.Requests >= 3, timeoutSeconds: 1);
    }

    private static async Task<string> EchoOnceAsync(TcpListener device)
    {
        using var connection = await device.AcceptTcpClientAsync();
        var stream = connection.GetStream();
        var buffer = new byte[1024];
        int read = await stream.ReadAsync(buffer);
        await stream.WriteAsync(buffer.AsMemory(0, read));
        // Keeps the connection open briefly so the client can read the echo before the socket is
        // disposed.
        await Task.Delay(500);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, read);
    }
}
