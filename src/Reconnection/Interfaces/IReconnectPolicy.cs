using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Reconnection.Interfaces
{
    /// <summary>
    /// Back-off state lives in the policy; Reset sets it back after a successful connect.
    /// </summary>
    public interface IReconnectPolicy
    {
        /// <summary>
        /// Wacht de huidige back-off delay.
        /// </summary>
        Task DelayAsync(CancellationToken token);

        /// <summary>
        /// Reset de back-off.
        /// </summary>
        void Reset();

        /// <summary>
        /// Makes the next DelayAsync skip the back-off wait.
        /// </summary>
        void ForceImmediate();
    }
}
