/*
 * Keeps one open TCP link per remote device, keyed by the "ip:port" text from TcpHelper, and moves
 * bytes over it. ConnectAsync opens the link and starts a background ListenAsync loop, and
 * SendAsync writes through the stored stream, first registering a session with the correlator when
 * one is given. Each incoming chunk is offered to the correlator, which raises
 * OnCorrelatedResponse when a pending session claims it; unclaimed chunks go to OnDataReceived. A
 * per-link idle timer and the listener's exit both end in Disconnect, which removes the link and
 * releases its resources.
 */
using RelayClient.Connection.Helper;
using RelayClient.Connection.Interfaces;
using RelayClient.Logger;
using RelayClient.Startup;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Connection.Tcp
{
    public class TcpManager : ITcpManager, IDisposable
    {
        /// <summary>
        /// Raised for each chunk read from a device that no pending session claims.
        /// </summary>
        public event Func<string, byte[], Task>? OnDataReceived;
        public event Func<string, string, byte[], Task>? OnCorrelatedResponse;

        //fields
        private const int DefaultBufferSize = 8192;
        private const int ConnectTimeoutSeconds = 5;
        /// <summary>
        /// A link with no connect, send or receive for this many seconds is closed by its idle
        /// timer; a last send at t=0 with nothing after closes the link at t=30s.
        /// </summary>
        private const int IdleTimeoutSeconds = 30;
        /// <summary>
        /// Holds at most one context per device ID; an entry here is what SendAsync and ListenAsync
        /// treat as the device being connected.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpConnectionContext> _connections = new();
        private readonly TcpSessionCorrelator _correlator = new();
        private bool _disposed = false;

        public TcpManager()
        {
            // Passes responses the correlator has matched on to this class's OnCorrelatedResponse;
            // with no subscriber they are dropped here.
            _correlator.OnResponseReceived += async (sessionId, deviceId, data) =>
            {
                if (OnCorrelatedResponse != null)
                    await OnCorrelatedResponse(sessionId, deviceId, data);
            };
        }

        //methods

        public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        {
            string deviceId = TcpHelper.BuildDeviceId(ipAddress, port);

            // A device that is already connected is not reconnected: the call only counts as
            // activity and restarts the idle countdown.
            if (_connections.TryGetValue(deviceId, out var existing))
            {
                existing.LastActivity = DateTime.UtcNow;
                existing.IdleTimer?.Change(
                    TimeSpan.FromSeconds(IdleTimeoutSeconds),
                    Timeout.InfiniteTimeSpan
                );
                return;
            }

            // IPv4-only client with Nagle's algorithm off, so small writes are sent at once rather
            // than held back to be combined.
            TcpClient client = new TcpClient(AddressFamily.InterNetwork)
            {
                NoDelay = true
            };

            try
            {
                // The connect is bounded by this 5-second token; when it runs out, the resulting
                // OperationCanceledException becomes a TimeoutException below.
                using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));

                await client.ConnectAsync(ipAddress, port, connectCts.Token);

                var context = new TcpConnectionContext
                {
                    Client = client,
                    Stream = client.GetStream(),
                    Cts = new CancellationTokenSource(),
                    WriteLock = new SemaphoreSlim(1, 1),
                    LastActivity = DateTime.UtcNow
                };

                // The infinite period makes the timer fire once; each activity pushes that single
                // firing back by another 30 seconds.
                context.IdleTimer = new Timer(
                    _ => OnIdleTimeout(deviceId),
                    null,
                    TimeSpan.FromSeconds(IdleTimeoutSeconds),
                    Timeout.InfiniteTimeSpan);

                // Another caller may have connected the same device meanwhile; its link is kept
                // and this new one is closed without an error.
                if (!_connections.TryAdd(deviceId, context))
                {
                    context.IdleTimer?.Dispose();
                    client.Dispose();
                    return;
                }

                AppLogger.Technical($"Connected to {deviceId}");

                // The read loop runs in the background, so ConnectAsync returns once the link is
                // stored.
                context.ListenTask = Task.Run(
                    () => ListenAsync(deviceId, context, context.Cts.Token));
            }
            catch (OperationCanceledException)
            {
                AppLogger.Console($"Connection timeout to {deviceId}");
                client.Dispose();
                throw new TimeoutException($"Connection timeout to {deviceId}");
            }
            catch (SocketException ex) when (
                ex.SocketErrorCode == SocketError.ConnectionRefused ||
                ex.SocketErrorCode == SocketError.TimedOut ||
                ex.SocketErrorCode == SocketError.HostUnreachable)
            {
                // Refused, timed-out and unreachable connections are reported as TimeoutException
                // carrying the socket error code; other socket errors reach the general handler
                // below and are rethrown unchanged.
                AppLogger.Default($"Connection failed {deviceId}");
                client.Dispose();
                throw new TimeoutException($"Connection failed to {deviceId}: {ex.SocketErrorCode}", ex);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, $"Connection error {deviceId}");
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Needs an earlier ConnectAsync for the same address and port, otherwise throws
        /// InvalidOperationException.
        /// </summary>
        public async Task SendAsync(string ipAddress, int port, byte[] data, string? sessionId, CancellationToken cancellationToken)
        {
            string deviceId = TcpHelper.BuildDeviceId(ipAddress, port);

            if (!_connections.TryGetValue(deviceId, out var context))
                throw new InvalidOperationException($"Device not connected: {deviceId}");

            // The session is registered before the bytes are written, so a reply that arrives
            // straight away can already be matched.
            if (!string.IsNullOrEmpty(sessionId))
                _correlator.RegisterSession(sessionId, deviceId);

            // Serialises writes so two sends to one device never interleave bytes on the stream. A
            // concurrent Disconnect may already have disposed the lock: the device is then gone.
            try { await context.WriteLock.WaitAsync(cancellationToken); }
            catch (ObjectDisposedException) { throw new InvalidOperationException($"Device disconnected during send: {deviceId}"); }
            try
            {
                // Checked again once the lock is held, because Disconnect may have removed the
                // device while this call waited.
                if (!_connections.ContainsKey(deviceId))
                    throw new InvalidOperationException($"Device disconnected during send: {deviceId}");

                if (!context.Stream.CanWrite)
                    throw new InvalidOperationException($"Stream not writable: {deviceId}");

                await context.Stream.WriteAsync(data.AsMemory(), cancellationToken);

                // Disconnect may dispose the timer at any moment; the data is already written, so
                // that case is ignored.
                try
                {
                    context.LastActivity = DateTime.UtcNow;
                    context.IdleTimer?.Change(
                        TimeSpan.FromSeconds(IdleTimeoutSeconds),
                        Timeout.InfiniteTimeSpan
                    );
                }
                catch (ObjectDisposedException) { }

                AppLogger.Technical($"Sending TCP Message to {deviceId}, Size : {data.Length} bytes");
                if (Program.logMode == LogMode.Debug)
                {
                    Console.WriteLine($"Data : {Encoding.UTF8.GetString(data)}{(sessionId != null ? $" (Session_Id: {sessionId})" : "")}");
                }
            }
            finally
            {
                // A concurrent Disconnect may have disposed the lock; the send's own outcome stands.
                try { context?.WriteLock.Release(); }
                catch (ObjectDisposedException) { }
            }
        }

        private async Task ListenAsync(string deviceId, TcpConnectionContext context, CancellationToken cancellationToken)
        {
            // Each read takes at most 8192 bytes, so a larger message arrives as several chunks,
            // each matched or raised on its own.
            byte[] buffer = new byte[DefaultBufferSize];

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int read = await context.Stream.ReadAsync(buffer, cancellationToken);
                    // A zero-byte read means the remote side closed its end.
                    if (read == 0)
                    {
                        AppLogger.Console($"Remote closed {deviceId}");
                        break;
                    }

                    // The chunk is copied out because the next read overwrites the shared buffer
                    // while handlers may still hold the data.
                    byte[] data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);

                    try
                    {
                        context.LastActivity = DateTime.UtcNow;
                        context.IdleTimer?.Change(
                            TimeSpan.FromSeconds(IdleTimeoutSeconds),
                            Timeout.InfiniteTimeSpan);
                    }
                    catch (ObjectDisposedException) { }

                    AppLogger.Technical($"Received {read} bytes from {deviceId}");

                    // The correlator gets the first chance; OnDataReceived only sees chunks that
                    // no pending session claims.
                    if (!await _correlator.TryCorrelateResponseAsync(deviceId, data) &&
                        OnDataReceived != null)
                    {
                        // A failing handler is logged and reading goes on.
                        try
                        {
                            await OnDataReceived.Invoke(deviceId, data);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error(ex, $"Error in OnDataReceived handler for {deviceId}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when Disconnect cancels the context's token during a read.
                AppLogger.Console($"Listen cancelled for {deviceId}");
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, $"Listen error {deviceId}");
            }
            finally
            {
                // Every exit path (remote close, error, cancel) removes the link, so the next
                // ConnectAsync opens a fresh one; a newer link for the same device is left alone.
                if (_connections.TryGetValue(deviceId, out var current) && current == context)
                    Disconnect(deviceId);
            }
        }

        public void Disconnect(string deviceId)
        {
            // TryRemove lets only one caller tear a given link down, even when the idle timer, the
            // listener and an explicit call race.
            if (_connections.TryRemove(deviceId, out var context))
            {
                // Each resource is released in its own try block, so a failure on one does not
                // stop the later ones from closing.
                try { context.IdleTimer?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, $"Error disposing timer for {deviceId}"); }

                // Cancelling stops the read loop; its finally then finds the device no longer
                // mapped to this context and does not call back in.
                try { context.Cts?.Cancel(); context.Cts?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, $"Error disposing CTS for {deviceId}"); }

                try { context.WriteLock?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, $"Error disposing WriteLock for {deviceId}"); }

                try { context.Stream?.Close(); context.Stream?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, $"Error closing stream for {deviceId}"); }

                try { context.Client?.Close(); context.Client?.Dispose(); }
                catch (Exception ex) { AppLogger.Error(ex, $"Error closing client for {deviceId}"); }

                AppLogger.Technical($"Disconnected {deviceId}");
            }
        }

        /// <summary>
        /// Runs on a timer thread when a link's idle timer fires; exceptions are logged here
        /// because nothing else observes them.
        /// </summary>
        private void OnIdleTimeout(string deviceId)
        {
            try
            {
                AppLogger.Console($"Idle timeout for {deviceId}, disconnecting");
                Disconnect(deviceId);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, $"Error in idle timeout handler for {deviceId}");
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            AppLogger.Console("Disposing TcpManager");

            _correlator?.Dispose();

            // The keys are copied first so the loop does not walk the dictionary while Disconnect
            // removes entries from it.
            var deviceIds = _connections.Keys.ToArray();
            foreach (var deviceId in deviceIds)
            {
                try
                {
                    Disconnect(deviceId);
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex, $"Error disconnecting {deviceId} during dispose");
                }
            }

            _disposed = true;
            AppLogger.Console("TcpManager disposed");
        }
    }
}
