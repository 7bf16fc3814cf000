using RelayClient.Communication.Interfaces;
using RelayClient.Logger;
using RelayClient.Models;
using RelayClient.Receiving.Interfaces;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving
{
    /// <summary>
    /// Reads the server's frames while the socket is open and hands each one to the dispatcher.
    /// A close from the server ends the loop, which ends the connection pass.
    /// </summary>
    public class MessageReceiver : IMessageReceiver
    {
        private readonly IWebSocketClient _client;
        private readonly IMessageDispatcher _dispatcher;

        public MessageReceiver(IWebSocketClient client, IMessageDispatcher dispatcher)
        {
            _client = client;
            _dispatcher = dispatcher;
        }

        public async Task StartAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _client.IsOpen)
            {
                var message = await _client.ReceiveAsync(token);
                if (message == null)
                {
                    AppLogger.Technical("Connection closed by the server");
                    return;
                }

                BaseFrame? frame;
                try
                {
                    frame = JsonSerializer.Deserialize<BaseFrame>(message);
                }
                catch (JsonException ex)
                {
                    AppLogger.Error(ex, "Invalid frame received, skipped");
                    continue;
                }

                if (frame != null)
                    await _dispatcher.DispatchAsync(frame, token);
            }
        }
    }
}
