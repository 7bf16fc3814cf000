using RelayClient.Communication.Interfaces;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Communication
{
    /// <summary>
    /// Text WebSocket link to the server. Sends are serialised, since the heartbeat and the device
    /// replies send from different tasks.
    /// </summary>
    public class WebSocketClient : IWebSocketClient
    {
        private const int BufferSize = 8192;
        private ClientWebSocket? _socket;
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public bool IsOpen => _socket?.State == WebSocketState.Open;

        /// <summary>
        /// A ClientWebSocket cannot be reused, so each connection gets a new one.
        /// </summary>
        public async Task ConnectAsync(Uri uri, string tokenJwt, CancellationToken token)
        {
            _socket?.Dispose();
            _socket = new ClientWebSocket();
            _socket.Options.SetRequestHeader("Authorization", $"Bearer {tokenJwt}");
            await _socket.ConnectAsync(uri, token);
        }

        public async Task SendAsync(string message, CancellationToken token)
        {
            var socket = _socket ?? throw new InvalidOperationException("WebSocket not connected");

            await _sendLock.WaitAsync(token);
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, token);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Returns one whole text message, or null when the server closes the connection.
        /// </summary>
        public async Task<string> ReceiveAsync(CancellationToken token)
        {
            var socket = _socket ?? throw new InvalidOperationException("WebSocket not connected");
            var buffer = new byte[BufferSize];
            using var message = new MemoryStream();

            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null!;

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            return Encoding.UTF8.GetString(message.ToArray());
        }

        public async Task CloseAsync(CancellationToken token)
        {
            if (_socket is { State: WebSocketState.Open or WebSocketState.CloseReceived } socket)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", token);
        }

        public void Abort()
        {
            _socket?.Abort();
        }
    }
}
