/*
 * Waits for the server's reply to the handshake. It reads one frame under a 10-second limit that
 * is linked to the caller's token, parses it as a BaseFrame and accepts it only when its type is
 * handshake_ack. A timeout, a close from the server, bad JSON or any other frame type is logged
 * and gives (false, default).
 */
using RelayClient.Ack.Interfaces;
using RelayClient.Communication.Interfaces;
using RelayClient.Logger;
using RelayClient.Models;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Ack
{
    /// <summary>
    /// Reads the one message that must follow the handshake: a handshake_ack within 10 seconds.
    /// </summary>
    public class AckService : IAckService
    {
        private readonly IWebSocketClient _client;
        private const int _ackTimeout = 10;

        public AckService(IWebSocketClient client)
        {
            _client = client;
        }

        public async Task<(bool success, BaseFrame recvFrame)> WaitForAckAsync(CancellationToken token)
        {
            // Either the caller's token or the timer cancels the read, and the using disposes the
            // source along with its timer.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_ackTimeout));

            try
            {
                var message = await _client.ReceiveAsync(timeoutCts.Token);
                var frame = message == null ? null : JsonSerializer.Deserialize<BaseFrame>(message);

                if (frame?.Type == "handshake_ack")
                    return (true, frame);

                AppLogger.Default($"Unexpected frame instead of handshake_ack: {frame?.Type ?? "none"}");
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Only the timeout reaches this branch, because the filter lets a cancelled caller
                // token propagate.
                AppLogger.Default($"No handshake_ack within {_ackTimeout} s");
            }
            catch (JsonException ex)
            {
                AppLogger.Error(ex, "Invalid handshake_ack frame");
            }

            return (false, default!);
        }
    }
}
