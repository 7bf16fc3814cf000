/*
 * Contract for a text-message socket client that can connect with a JWT, send, receive, close and
 * report whether it is open.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace RelayClient.Communication.Interfaces
{
    public interface IWebSocketClient
    {
        /// <summary>
        /// Takes the JWT as its own string argument, not as part of the URI.
        /// </summary>
        Task ConnectAsync (Uri uri, string tokenJwt, CancellationToken token);

        Task SendAsync (string message, CancellationToken token);

        Task<string> ReceiveAsync (CancellationToken token);

        Task CloseAsync (CancellationToken token);

        bool IsOpen { get; }
    }
}
