using RelayClient.Communication.Interfaces;
using RelayClient.Handshake.Interfaces;
using RelayClient.Logger;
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

        /// <summary>
        /// Reads the settings fresh on each call, so it uses the current ClientID and StructureId.
        /// </summary>
        public async Task SendAsync(CancellationToken token)
        {
            AppSettings settings = _settings.Load();

            // Checked before anything is sent, so the server never gets a handshake without a
            // client id.
            if (string.IsNullOrWhiteSpace(settings.ClientID))
                throw new InvalidOperationException("Cannot send handshake: ClientID is missing in settings.");

            // An anonymous object with the same shape as HandshakeMessage, except that Version is
            // a System.Version, which serializes as an object rather than a string.
            var frame = new
            {
                Type = "handshake",
                WinClientId = settings.ClientID,
                StructureId = settings.StructureId,
                Version = Assembly.GetExecutingAssembly().GetName().Version
            };

            string json = JsonSerializer.Serialize(frame);

            try
            {
                await _client.SendAsync(json, token);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Failed to send handshake message.");
                // Rethrown after logging, so the caller decides whether to reconnect.
                throw;
            }
        }
    }
}
