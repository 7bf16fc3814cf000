/*
 * Runs a hosted loop that keeps one WebSocket session to the server alive: each pass loads
 * settings, connects with the stored JWT, sends the handshake, waits for the ACK, then runs
 * heartbeat and receiver until either ends, and always tears the socket down before the next pass.
 * A linked CancellationTokenSource per pass lets ForceReconnect abort the current pass without
 * stopping the host, and _lock guards that shared field between the loop, ForceReconnect and
 * Dispose. The ACK frame is kept in SessionContext and supplies the ids that
 * SendTcpResponseToServerAsync copies into each business_ack frame it builds when the TCP manager
 * raises a correlated response. Status changes are published through CurrentStatus and the
 * StatusChanged event.
 */
using Microsoft.Extensions.Hosting;
using RelayClient.Logger;
using System;
using RelayClient.Jwt.Interfaces;
using RelayClient.Settings.Interfaces;
using RelayClient.Communication.Interfaces;
using RelayClient.Handshake.Interfaces;
using RelayClient.Heartbeat.Interfaces;
using RelayClient.Models;
using RelayClient.Receiving.Interfaces;
using RelayClient.Reconnection.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using RelayClient.Ack.Interfaces;
using System.Text.Json;
using RelayClient.Connection.Interfaces;
using RelayClient.Communication;
using RelayClient.PrintersManagement.Interfaces;
using RelayClient.Startup;
namespace RelayClient.Connection
{
    public class ConnectionManager : BackgroundService
    {
        private readonly IWebSocketClient _client;
        private readonly IHandshakeService _handshake;
        private readonly IAckService _ack;
        private readonly IHeartbeatService _heartbeat;
        private readonly IMessageReceiver _receiver;
        private readonly IReconnectPolicy _reconnect;
        private readonly ISettingsService _settings;
        private readonly IJwtStore _jwtStore;
        private readonly SessionContext _sessionContext;
        private readonly ITcpManager _tcpManager;
        private readonly IPrinterStorageService _printerStorage;

        private readonly object _lock = new();
        /// <summary>
        /// Token source for the current pass; it is replaced at the top of each loop pass and read
        /// by ForceReconnect and Dispose, always under _lock.
        /// </summary>
        private CancellationTokenSource? _manualResetCts;
        /// <summary>
        /// Set in Dispose's finally so a second Dispose call returns at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Kept as a field so Dispose can unsubscribe the exact delegate instance that the
        /// constructor added.
        /// </summary>
        private readonly Func<string, string, byte[], Task> _correlatedResponseHandler;



        // Event untuk notify status ke consumer (Tray Menu)
        public event Action<string>? StatusChanged;

        /// <summary>
        /// Holds one of "disconnected", "connecting" or "connected" as set by ExecuteAsync.
        /// </summary>
        private string _currentStatus = "disconnected";
        private readonly object _statusLock = new();

        /// <summary>
        /// Reads and writes go through _statusLock; setting the value it already holds logs nothing
        /// and raises no event.
        /// </summary>
        public string CurrentStatus
        {
            get
            {
                lock (_statusLock)
                {
                    return _currentStatus;
                }
            }
            private set
            {
                lock (_statusLock)
                {
                    if (_currentStatus != value)
                    {
                        _currentStatus = value;
                        // The event is raised on a thread-pool task, so the setter returns without
                        // waiting for handlers and an exception in a handler does not reach the
                        // caller.
                        AppLogger.Technical($"[STATUS] Changed to: {value}");

                        // Notify consumers dengan invoke di background thread
                        _ = Task.Run(() => StatusChanged?.Invoke(value));
                    }
                }
            }
        }

        // Menambahkan getter untuk mengakses CurrentFrame dari SessionContext
        public BaseFrame? CurrentFrame => _sessionContext.CurrentFrame;

        public ConnectionManager(
            IWebSocketClient client,
            IHandshakeService handshake,
            IAckService ack,
            IHeartbeatService heartbeat,
            IMessageReceiver receiver,
            IReconnectPolicy reconnect,
            ISettingsService settings,
            IJwtStore jwtStore,
            SessionContext sessionContext,
            ITcpManager tcpManager,
            IPrinterStorageService printerStorage)
        {
            _client = client;
            _handshake = handshake;
            _ack = ack;
            _heartbeat = heartbeat;
            _receiver = receiver;
            _reconnect = reconnect;
            _settings = settings;
            _jwtStore = jwtStore;
            _sessionContext = sessionContext;
            _tcpManager = tcpManager;
            _printerStorage = printerStorage;

            // Wraps the send so a failure is logged here and does not propagate back into the TCP
            // manager's event raise; SendTcpResponseToServerAsync also logs before rethrowing, so
            // one failure is logged twice.
            _correlatedResponseHandler = async (sessionId, deviceId, data) =>
            {
                try
                {
                    await SendTcpResponseToServerAsync(sessionId, deviceId, data);
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex, "Error sending TCP response");
                }
            };

            // Subscribing in the constructor means correlated responses can arrive before any
            // handshake has stored a frame, in which case the ids copied into the response may be
            // null.
            _tcpManager.OnCorrelatedResponse += _correlatedResponseHandler;
        }

        /// <summary>
        /// Cancels the current pass's token so the awaited step in ExecuteAsync throws
        /// OperationCanceledException while the host token is still live, which the loop treats as
        /// a user reset and restarts without backoff delay. After a pass ends, its finally has
        /// already cancelled that token, so IsCancellationRequested is true and nothing is
        /// cancelled until the next pass creates a new source.
        /// </summary>
        public void ForceReconnect()
        {
            AppLogger.Technical("Manual reset triggered: Cancelling current connection tasks...");

            lock (_lock)
            {
                // Reset delay policy using the proper method from IReconnectPolicy interface
                _reconnect.ForceImmediate();

                if (_manualResetCts != null)
                {
                    try
                    {
                        if (!_manualResetCts.IsCancellationRequested)
                        {
                            _manualResetCts.Cancel();
                            // The printer storage check runs only when this call itself performed
                            // the cancel, and it runs inside the lock.
                            _printerStorage.CheckAndUpdateStoragePrinters();
                        }

                        // DO NOT dispose here — dispose in ExecuteAsync after cancel-handling and only once.
                    }
                    catch (ObjectDisposedException)
                    {
                        AppLogger.Console("Cts was already disposed, ignoring cancel.");
                    }
                }
            }
        }




        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            AppLogger.Console("Connection Manager Engine Started.");
            Task? heartbeatTask = null;
            Task? receiverTask = null;

            // The loop exits only through a break on shutdown or when stoppingToken is found
            // cancelled here.
            while (!stoppingToken.IsCancellationRequested)
            {
                // Create a fresh linked CTS and store it in the field exactly once
                lock (_lock)
                {
                    _manualResetCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                }

                // The using disposes this pass's source at the end of the iteration, after the
                // finally has cancelled it; the field keeps pointing at the disposed instance
                // until the next pass replaces it, which is why ForceReconnect catches
                // ObjectDisposedException.
                using var localCts = _manualResetCts;

                try
                {
                    var connectionToken = localCts.Token; // use local token for connection steps

                    CurrentStatus = "connecting";
                    var settingsObj = _settings.Load();

                    // A missing or non-absolute URI waits 5 seconds and retries; the delay uses
                    // stoppingToken, so ForceReconnect does not shorten it, and continue still
                    // runs the finally below, so cleanup and abort happen even though nothing was
                    // connected.
                    if (string.IsNullOrEmpty(settingsObj.ServerUri) || !Uri.TryCreate(settingsObj.ServerUri, UriKind.Absolute, out var uri))
                    {
                        AppLogger.Default("[ERROR] Invalid Server URI in settings. Waiting for manual fix...");
                        CurrentStatus = "disconnected";

                        try
                        {
                            await Task.Delay(5000, stoppingToken);
                        }
                        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                        {
                            break;
                        }

                        continue;
                    }

                    // The token is reloaded from settings on every pass, so a JWT changed in
                    // settings is used on the next reconnect.
                    _jwtStore.LoadFromSettings();
                    await _client.ConnectAsync(uri, _jwtStore.GetToken(), connectionToken);
                    await _handshake.SendAsync(connectionToken);

                    // A false result or a null frame becomes a general exception, taking the error
                    // path with disconnected status and a reconnect delay.
                    var (ackOk, ack) = await _ack.WaitForAckAsync(connectionToken);
                    if (!ackOk || ack == null)
                        throw new Exception("Handshake ACK failed or timed out.");

                    _sessionContext.CurrentFrame = ack;
                    // The stored frame keeps the ACK's ids but no payload.
                    _sessionContext.CurrentFrame.RawPayload = null;

                    // Backoff is reset only after a complete handshake, so failures before the ACK
                    // do not reset it.
                    _reconnect.Reset();
                    // This pause uses stoppingToken, so a ForceReconnect during it does not cut it
                    // short.
                    await Task.Delay(500, stoppingToken);
                    CurrentStatus = "connected";

                    AppLogger.Technical($"[CONNECTED] Client ID: {ack.WinClientId}, Structure ID : {ack.StructureId}");

                    // Start background tasks if they are not already running
                    if (heartbeatTask == null || heartbeatTask.Status != TaskStatus.Running)
                        heartbeatTask = _heartbeat.StartAsync(localCts.Token);
                           
                    // Both tasks get the pass token, so the Cancel in the finally signals
                    // whichever is still running after the other ends.
                    if (receiverTask == null || receiverTask.Status != TaskStatus.Running)
                        receiverTask = _receiver.StartAsync(localCts.Token);

                    // WhenAny returns when either task completes, faults or is cancelled without
                    // rethrowing its exception, so a failing heartbeat or receiver ends the pass
                    // normally rather than through the catch blocks.
                    await Task.WhenAny(heartbeatTask, receiverTask);
                    
                    AppLogger.Technical("Communication channel closed. Restarting cycle...");
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // A cancelled pass while the host is still running means ForceReconnect:
                    // status is not set to disconnected, no delay is taken, and the next pass sets
                    // connecting.
                    AppLogger.Console("[RESET] Connection aborted by user. Restarting immediately...");
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    AppLogger.Console("Service stopping...");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a rejected or timed-out ACK, marks disconnected
                    // and then waits per the reconnect policy unless the host is stopping.
                    CurrentStatus = "disconnected";
                    AppLogger.Default($"[CONNECTION ERROR] : {ex.Message}");

                    // Jika service sedang stopping, skip reconnect delay
                    if (stoppingToken.IsCancellationRequested)
                    {
                        AppLogger.Technical("Shutdown requested - skipping reconnect delay");
                        break;
                    }

                    // Exponential backoff reconnect delay
                    try
                    {
                        await _reconnect.DelayAsync(stoppingToken);
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        // ForceImmediate cancelled the delay - this is intentional, continue immediately to reconnect
                        AppLogger.Console("[RECONNECT] Delay cancelled by ForceImmediate - reconnecting immediately");
                    }
                    catch (OperationCanceledException)
                    {
                        // Service stopping - break out gracefully
                        AppLogger.Console("Reconnect delay cancelled - shutting down");
                        break;
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including continue and break: the pass
                    // token is cancelled first so heartbeat and receiver are told to stop, then a
                    // graceful close is tried, then an abort follows regardless.
                    AppLogger.Console("Skipping cleanup - forcing abort");
                localCts.Cancel();
                                await CleanDisconnectAsync();
                                // Runs even when CleanDisconnectAsync closed the socket, so each
                                // pass ends with an abort call.
                                ForceAbortWebSocket();
                }
            }
            // Reached only after a break or when stoppingToken is found cancelled at the top of
            // the loop.
            CurrentStatus = "disconnected";
            AppLogger.Technical("Connection Manager Engine Stopped.");


        }

        /// <summary>
        /// Gives CloseAsync two seconds; a timeout surfaces as OperationCanceledException, and that
        /// or any other error falls back to an abort, so neither path escapes this method.
        /// </summary>
        private async Task CleanDisconnectAsync()
        {
            try
            {
                AppLogger.Console("[CLEANUP] Starting WebSocket cleanup");

                // Try to close cleanly dengan timeout 2 detik
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _client.CloseAsync(timeoutCts.Token).ConfigureAwait(false);

                AppLogger.Console("[CLEANUP] WebSocket closed successfully");
            }
            catch (OperationCanceledException)
            {
                AppLogger.Console("[CLEANUP] WebSocket close timeout - forcing abort");
                ForceAbortWebSocket();
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "[CLEANUP] Close error - forcing abort");
                ForceAbortWebSocket();
            }
        }

        /// <summary>
        /// Only a client of the concrete WebSocketClient type can be aborted; any other
        /// IWebSocketClient makes this a no-op. Errors are logged and swallowed because it is
        /// called from finally, catch and Dispose paths.
        /// </summary>
        private void ForceAbortWebSocket()
        {
            try
            {
                // Cast ke WebSocketClient untuk akses Abort()
                if (_client is WebSocketClient wsClient)
                {
                    wsClient.Abort();
                    AppLogger.Console("[CLEANUP] WebSocket aborted");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "[CLEANUP] Error aborting WebSocket");
            }
        }

        /// <summary>
        /// Each step has its own try so one failure does not skip the rest; unsubscribing comes
        /// first so this instance stops receiving correlated responses before the TCP manager is
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed) return;

            try
            {
                AppLogger.Console("Disposing ConnectionManager");

                // Unsubscribe from event
                try
                {
                    if (_tcpManager != null)
                    {
                        _tcpManager.OnCorrelatedResponse -= _correlatedResponseHandler;
                        AppLogger.Console("Unsubscribed from OnCorrelatedResponse");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex, "Error unsubscribing from event");
                }

                // Dispose TCP Manager
                try { _tcpManager?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, "Error disposing TcpManager"); }

                // Dispose manual reset CTS
                lock (_lock)
                {
                    try
                    {
                        // Cancelling here ends a running pass the same way ForceReconnect does; if
                        // the loop's using has already disposed this source, Cancel throws and the
                        // error is logged.
                        _manualResetCts?.Cancel();
                        _manualResetCts?.Dispose();
                        _manualResetCts = null;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error(ex, "Error disposing manual CTS");
                    }
                }

                // Force abort WebSocket if still connected
                ForceAbortWebSocket();

                AppLogger.Console("ConnectionManager disposed");
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Error during disposal");
            }
            finally
            {
                // These run even if a step above threw, so BackgroundService's own cleanup always
                // happens.
                _disposed = true;
                base.Dispose();
            }
        }


        /// <summary>
        /// Builds a business_ack frame whose correlation, client and structure ids come from the
        /// stored ACK frame, or null when none is stored, and whose payload wraps the TCP bytes
        /// with their length, so 512 bytes give PayloadSize 512. It sends with
        /// CancellationToken.None so a pass reset does not cut a send short, and it logs and
        /// rethrows errors to the constructor's handler.
        /// </summary>
        private async Task SendTcpResponseToServerAsync(string sessionId, string deviceId, byte[] data)
        {
            try
            {
                // Buat BaseFrame lengkap
                var responseFrame = new BaseFrame
                {
                    Type = "business_ack",
                    CorrelationId = _sessionContext.CurrentFrame?.CorrelationId,
                    WinClientId = _sessionContext.CurrentFrame?.WinClientId,
                    StructureId = _sessionContext.CurrentFrame?.StructureId,
                    RawPayload = new DataStreamMessage
                    {
                        Type = "binary",
                        Session_Id = sessionId,
                        DeviceId = deviceId,
                        Data = data,
                        PayloadSize = data.Length
                    }
                };

                var json = System.Text.Json.JsonSerializer.Serialize(responseFrame);

                await _client.SendAsync(json, CancellationToken.None);

                AppLogger.Technical($"Send to server session {responseFrame.WinClientId}:{responseFrame.StructureId} via Websocket / Size : {data.Length} bytes");

                // With logging off, the session id is still printed to the console.
                if (Program.logMode == LogMode.Off)
                {
                    Console.WriteLine($"Session ID : {sessionId}");
                }

            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Error sending TCP response");
                throw;
            }
        }
    }
}
