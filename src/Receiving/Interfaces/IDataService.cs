/*
 * Contract for asynchronously processing a single DataStreamMessage under a cancellation token.
 */
using RelayClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving.Interfaces
{
    /// <summary>
    /// Verwerkt een DataStreamMessage.
    /// </summary>
    public interface IDataService
    {
        /// <summary>
        /// The argument is named rawPayload but is typed as DataStreamMessage.
        /// </summary>
        Task ProcessAsync(DataStreamMessage rawPayload, CancellationToken cancellationToken);
    }
}
