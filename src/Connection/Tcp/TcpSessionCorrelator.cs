/*
 * Matches incoming device data to sends that expect a reply. A send registers a session ID against
 * a device, and the next chunk read from that device goes to OnResponseReceived with that session
 * ID. A timer running every 5 seconds drops sessions that expired without a reply.
 */
using RelayClient.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Connection.Tcp
{
    public class TcpSessionCorrelator : IDisposable
    {
        /// <summary>
        /// Raised once for each matched session, with its session ID, device ID and the chunk that
        /// matched.
        /// </summary>
        public event Func<string, string, byte[], Task>? OnResponseReceived;

        private readonly ConcurrentDictionary<string, PendingSession> _sessions = new();
        private readonly Timer _cleanupTimer;
        private bool _disposed = false;

        public TcpSessionCorrelator()
        {
            _cleanupTimer = new Timer(Cleanup, null,
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// A duplicate session ID is ignored, keeping the first entry and its expiry; with the
        /// default, a session registered at t=0 expires at t=10s and is dropped at the next cleanup
        /// tick, at most 5 seconds later.
        /// </summary>
        public void RegisterSession(string sessionId, string deviceId, int timeoutSeconds = 10)
        {
            var session = new PendingSession
            {
                SessionId = sessionId,
                DeviceId = deviceId,
                ExpiresAt = DateTime.UtcNow.AddSeconds(timeoutSeconds)
            };

            if (_sessions.TryAdd(sessionId, session))
                AppLogger.Console($"Registered Session_Id for {deviceId}");
        }

        public async Task<bool> TryCorrelateResponseAsync(string deviceId, byte[] data)
        {
            // Any pending session for the device claims the chunk; when there are several,
            // whichever the enumeration reaches first is used.
            foreach (var kvp in _sessions)
            {
                if (kvp.Value.DeviceId == deviceId)
                {

                    // Removal fails when cleanup or another read took the entry first; the scan
                    // then moves on to the next entry.
                    if (_sessions.TryRemove(kvp.Key, out var session))
                    {
                        AppLogger.Console($"Response correlated ({kvp.Key}, Device: {deviceId})");
                        if (OnResponseReceived != null)
                        {
                            try
                            {
                                await OnResponseReceived(session.SessionId, deviceId, data);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Error(ex, "[CORRELATOR] Error in OnResponseReceived");
                            }
                        }
                        // Returns true even if the handler threw, so the chunk is not raised again
                        // as unmatched data.
                        return true; // Handled
                    }
                }
            }

            return false; 
        }

        private void Cleanup(object? state)
        {
            var now = DateTime.UtcNow;
            int removed = 0;

            // Scans a snapshot so removals made during the loop do not disturb it.
            foreach (var kvp in _sessions.ToArray())
            {
                if (kvp.Value.ExpiresAt < now)
                {
                    if (_sessions.TryRemove(kvp.Key, out _))
                        removed++;
                }
            }

            if (removed > 0)
                AppLogger.Default($"[CORRELATOR] Cleaned {removed} expired sessions (no response received)");
        }

        public void Dispose()
        {
            if (_disposed) return;

            _cleanupTimer?.Dispose();
            _sessions.Clear();
            _disposed = true;
        }

        private class PendingSession
        {
            public string SessionId { get; set; } = string.Empty;
            public string DeviceId { get; set; } = string.Empty;
            public DateTime ExpiresAt { get; set; }
        }
    }
}
