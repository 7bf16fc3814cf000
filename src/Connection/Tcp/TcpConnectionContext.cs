/*
 * Groups the state of one TCP connection: socket, stream, cancellation, last activity time, listen
 * task and idle timer.
 */
using System.Net.Sockets;

namespace RelayClient.Connection.Tcp;

public class TcpConnectionContext
{
    public TcpClient Client { get; set; } = default!;
    public NetworkStream Stream { get; set; } = default!;
    public CancellationTokenSource? Cts { get; set; }
    public DateTime LastActivity { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Count 1 and max 1 allow one writer on the stream at a time.
    /// </summary>
    public SemaphoreSlim WriteLock { get; set; } = new(1, 1);

    public Task? ListenTask { get; set; }
    public Timer? IdleTimer { get; set; }
}
