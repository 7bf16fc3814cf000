/*
 * Contract for handling one incoming BaseFrame per call, cancellable through the supplied token.
 */
using RelayClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving.Interfaces
{
    public interface IMessageDispatcher
    {
        /// <summary>
        /// Verwerkt één inkomend BaseFrame.
        /// </summary>
        Task DispatchAsync(BaseFrame frame, CancellationToken cancellationToken);
    }
}
