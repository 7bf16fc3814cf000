/*
 * Contract for starting a heartbeat loop under a caller-supplied cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Heartbeat.Interfaces
{
    public interface IHeartbeatService
    {
        /// <summary>
        /// Start de heartbeat‐loop.
        /// </summary>
        Task StartAsync (CancellationToken token);
    }
}
