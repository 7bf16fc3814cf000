using System;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Connection.Interfaces
{
    /// <summary>
    /// Owns device TCP connections; disposing it ends them, so handlers may stop firing.
    /// </summary>
    public interface ITcpManager : IDisposable
    {
        /// <summary>
        /// Fired wanneer data van een device wordt ontvangen.
        /// Args: deviceId, rawPayload
        /// </summary>
        event Func<string, byte[], Task> OnDataReceived;

        /// <summary>
        /// Fired wanneer een gecorreleerde Response binnenkomt.
        /// Args: deviceId, frameGuid, rawPayload
        /// </summary>
        event Func<string, string, byte[], Task> OnCorrelatedResponse;

        /// <summary>
        /// Maakt een verbinding met het opgegeven device.
        /// </summary>
        Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken);

        /// <summary>
        /// Verstuurt data naar een verbonden device.
        /// </summary>
        Task SendAsync(string ipAddress, int port, byte[] data, string sessionId, CancellationToken cancellationToken);

        /// <summary>
        /// Verbreekt de verbinding met het opgegeven device.
        /// </summary>
        void Disconnect(string deviceId);
    }
}
