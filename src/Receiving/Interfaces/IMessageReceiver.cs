/*
 * Contract for starting a receive loop under a caller-supplied cancellation token.
 */
using RelayClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving.Interfaces
{
    public interface IMessageReceiver
    {
        /// <summary>
        /// Start de ontvangstloop.
        /// </summary>
        Task StartAsync(CancellationToken token);
    }
}
