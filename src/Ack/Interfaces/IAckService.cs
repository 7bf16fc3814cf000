using RelayClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Ack.Interfaces
{
    /// <summary>
    /// Waits for one acknowledgement; on failure the frame is default, so callers must check
    /// success first.
    /// </summary>
    public interface IAckService
    {
        /// <summary>
        /// Wacht op een ACK.
        /// Retourneert (true, frame op ACK) als die binnenkomt, anders (false, default).
        /// </summary>
        Task<(bool success, BaseFrame recvFrame)> WaitForAckAsync(CancellationToken token);
    }
}
