/*
 * Holds the current session frame plus a Connected or Disconnected state and a connect time, with
 * every read and write taken under one lock so callers on different threads see whole values.
 */
using RelayClient.Models;
using System;

namespace RelayClient.Connection
{
    public class SessionContext
    {
        private BaseFrame? _currentFrame;
        private DateTime _connectionEstablishedAt;
        private readonly object _lock = new();
        private string _connectionState = "Disconnected";

        public BaseFrame? CurrentFrame
        {
            get { lock (_lock) return _currentFrame; }
            set { lock (_lock) _currentFrame = value; }
        }

        public DateTime ConnectionEstablishedAt
        {
            get { lock (_lock) return _connectionEstablishedAt; }
        }

        public string ConnectionState
        {
            get { lock (_lock) return _connectionState; }
        }

        /// <summary>
        /// Stamps the UTC connect time; Reset clears the frame and state but leaves this time,
        /// which GetSessionDuration ignores unless the state is Connected.
        /// </summary>
        public void MarkAsConnected()
        {
            lock (_lock)
            {
                _connectionEstablishedAt = DateTime.UtcNow;
                _connectionState = "Connected";
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _currentFrame = null;
                _connectionState = "Disconnected";
            }
        }

        /// <summary>
        /// Marked connected at 10:00:00 UTC and called at 10:05:00 UTC, this returns five minutes;
        /// before MarkAsConnected or after Reset it returns zero.
        /// </summary>
        public TimeSpan GetSessionDuration()
        {
            lock (_lock)
            {
                return _connectionState == "Connected"
                    ? DateTime.UtcNow - _connectionEstablishedAt
                    : TimeSpan.Zero;
            }
        }
    }
}
