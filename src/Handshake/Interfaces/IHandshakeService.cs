using System.Threading.Tasks;
using System.Threading;

namespace RelayClient.Handshake.Interfaces
{
    /// <summary>
    /// Sends the current handshake message, so its content can differ between calls.
    /// </summary>
    public interface IHandshakeService
    {
        /// <summary>
        /// Stuurt het huidige handshake‐bericht naar de server.
        /// </summary>
        Task SendAsync (CancellationToken token);
    }
}
