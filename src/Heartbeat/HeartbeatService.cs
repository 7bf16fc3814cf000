/*
 * Sends a heartbeat frame every few seconds while the WebSocket stays open. Each frame copies the
 * correlation, client and structure IDs from the session's current frame. StartAsync runs the loop
 * until cancellation or a closed connection, and an atomic flag lets only one loop run at a time.
 * Each send holds a one-slot semaphore. Send errors are logged and the loop carries on, while
 * cancellation ends it quietly.
 */
using RelayClient.Communication.Interfaces;
using RelayClient.Connection;
using RelayClient.Heartbeat.Interfaces;
using RelayClient.Logger;
using RelayClient.Models;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Heartbeat
{
    public class HeartbeatService : IHeartbeatService
    {
        private readonly IWebSocketClient _client;
        private readonly SessionContext _sessionContext;
        /// <summary>
        /// Delay between heartbeats in seconds, passed to TimeSpan.FromSeconds: 3 gives one
        /// heartbeat roughly every 3 s, plus the time the send itself takes.
        /// </summary>
        private const int _heartbeatTimelapse = 3;
        private int _isRunning; // 0 = false, 1 = true
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public HeartbeatService(IWebSocketClient client, SessionContext sessionContext)
        {
            _client = client;
            _sessionContext = sessionContext;
        }

        public async Task StartAsync(CancellationToken token)
        {
            // Atomically swaps 0 for 1. If the old value was already 1, another call's loop is
            // active and this call returns without touching the flag, so only the running loop's
            // finally resets it.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
            {
                AppLogger.Technical("Already running, skipping duplicate start");
                return;
            }

            AppLogger.Technical("Service started");

            try
            {
                while (!token.IsCancellationRequested)
                {
                    if (!_client.IsOpen)
                    {
                        AppLogger.Technical("Connection closed, stopping");
                        return;
                    }

                    // The frame is read once per pass, so the heartbeat uses one snapshot. When no
                    // frame exists yet, nothing is sent, but the loop still waits and retries.
                    var currentFrame = _sessionContext.CurrentFrame;

                    if (currentFrame != null)
                    {
                        try
                        {
                            // Wait while other ws try to send some data
                            await _sendLock.WaitAsync(token);

                            try
                            {
                                // The connection is checked again because it may have closed while
                                // this call waited for the semaphore. Returning here still
                                // releases the semaphore in the finally block.
                                if (!_client.IsOpen)
                                {
                                    AppLogger.Technical("Connection closed during lock wait");
                                    return;
                                }

                                var heartbeatFrame = new BaseFrame
                                {
                                    Type = "heartbeat",
                                    CorrelationId = currentFrame.CorrelationId,
                                    WinClientId = currentFrame.WinClientId,
                                    StructureId = currentFrame.StructureId,
                                    RawPayload = null
                                };

                                string json = JsonSerializer.Serialize(heartbeatFrame);

                                await _client.SendAsync(json, token);
                                AppLogger.Console($"Heartbeat sent: {heartbeatFrame.WinClientId}");
                            }
                            finally
                            {
                                _sendLock.Release();
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // A failed send is logged here and retried on the next pass.
                            // Cancellation skips this catch and reaches the outer handler.
                            AppLogger.Error(ex, "Send error");
                        }
                    }
                    else
                    {
                        AppLogger.Technical("No session context available yet");
                    }

                    // Wait before the next Heartbeat
                    await Task.Delay(TimeSpan.FromSeconds(_heartbeatTimelapse), token);
                }
            }
            catch (OperationCanceledException)
            {
                AppLogger.Technical("Cancelled");
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Unexpected error");
                throw;
            }
            finally
            {
                // The flag is reset on every exit, including a closed connection or cancellation,
                // so a later StartAsync can start the loop again.
                Interlocked.Exchange(ref _isRunning, 0);
                AppLogger.Technical("Service stopped");
            }
        }
    }
}
