/*
 * Builds and sends the client's handshake over the WebSocket client. Each SendAsync call reloads
 * settings and stops early if there is no client ID. It then fills a HandshakeMessage with the
 * client ID, the structure ID and the executing assembly's version, serializes it to JSON and
 * sends it. A send failure is logged, then passed on to the caller.
 */
using RelayClient.Communication.Interfaces;
using RelayClient.Handshake.Interfaces;
using RelayClient.Logger;
using RelayClient.Models;
using RelayClient.Settings;
using RelayClient.Settings.Interfaces;
using System;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace RelayClient.Handshake
{
    public class HandshakeService : IHandshakeService
    {
        private readonly IWebSocketClient _client;
        private readonly ISettingsService _settings;

        public HandshakeService(IWebSocketClient client, ISettingsService settings)
        {
            _client = client;
            _settings = settings;
        }

        public async Task SendAsync(CancellationToken token)
        {
            AppSettings settings = _settings.Load();

            // This check runs before anything is serialized, so a handshake is never sent without
            // a client ID.
            if (string.IsNullOrWhiteSpace(settings.ClientID))
                throw new InvalidOperationException("Cannot send handshake: ClientID is missing in settings.");

            // The version is sent as a string, e.g. "1.0.0.0".
            var frame = new HandshakeMessage
            {
                WinClientId = settings.ClientID,
                StructureId = settings.StructureId,
                Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            };

            string json = JsonSerializer.Serialize(frame);

            try
            {
                await _client.SendAsync(json, token);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Failed to send handshake message.");
                // A bare throw keeps the original stack trace, so the caller sees the real failure
                // after it has been logged.
                throw;
            }
        }
    }
}
