/*
 * Spaces out reconnection attempts. Each DelayAsync call waits the current delay and doubles the
 * next one up to a cap of 30 s, so the waits run 1, 2, 4, 8, 16, 30, 30 s. Reset goes back to 1 s,
 * and ForceImmediate cuts the wait under way or skips the next one. All three methods share their
 * state under one lock, and the token source of the running wait is stored so that ForceImmediate
 * can cancel it.
 */
using RelayClient.Reconnection.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Reconnection
{
    /// <summary>
    /// Exponential back-off: 1 s, doubling on each wait, up to 30 s.
    /// </summary>
    public class ReconnectPolicy : IReconnectPolicy
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Task.Delay measures the wait on this clock, which is the system clock when none is
        /// given.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        private readonly object _lock = new();
        private TimeSpan _nextDelay = InitialDelay;
        private bool _skipNextDelay;
        private CancellationTokenSource? _waitCts;

        public ReconnectPolicy(TimeProvider? timeProvider = null)
        {
            _timeProvider = timeProvider ?? TimeProvider.System;
        }

        public async Task DelayAsync(CancellationToken token)
        {
            TimeSpan delay;
            CancellationTokenSource waitCts;

            lock (_lock)
            {
                if (_skipNextDelay)
                {
                    _skipNextDelay = false;
                    return;
                }

                delay = _nextDelay;
                // Example: after a 16 s wait, 32 s is not below the cap, so 30 s is stored. A
                // skipped wait, which returns above, leaves the delay unchanged.
                _nextDelay = delay * 2 < MaxDelay ? delay * 2 : MaxDelay;
                waitCts = _waitCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            }

            try
            {
                await Task.Delay(delay, _timeProvider, waitCts.Token);
            }
            finally
            {
                lock (_lock)
                {
                    _waitCts = null;
                }
                waitCts.Dispose();
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _nextDelay = InitialDelay;
            }
        }

        /// <summary>
        /// Ends a wait under way (it throws OperationCanceledException); without one, the next
        /// DelayAsync returns at once.
        /// </summary>
        public void ForceImmediate()
        {
            lock (_lock)
            {
                if (_waitCts != null)
                    _waitCts.Cancel();
                else
                    _skipNextDelay = true;
            }
        }
    }
}
