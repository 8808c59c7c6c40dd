/*
 * Calls onTimedout after each wait. The wait starts at the seconds given to Start; each Failed
 * doubles it up to backoffMaximum, and Succeeded sets it back.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Read each time a timer is armed, so a change takes effect from the next wait.
        /// </summary>
        public bool lowPriority = true;
        /// <summary>
        /// A value of 0 or below means the wait has no cap.
        /// </summary>
        public double backoffMaximum = 0;
        private readonly object _lock = new object();
        /// <summary>
        /// _seconds is the base wait; _wait is the wait used at the next arm.
        /// </summary>
        private double _seconds, _wait;
        private SOLNOTECTimer _timer;
        private bool _disposed;

        public void Start(double seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start " + seconds);

            lock (_lock)
            {
                _seconds = _wait = seconds;
                arm();
            }
        }

        public void Succeeded()
        {
            lock (_lock) _wait = _seconds;
        }

        public void Failed()
        {
            // With Start(10) and backoffMaximum 60, three failures give 20, 40 and then 60.
            // Math.Max keeps the cap at least the base: with a maximum of 5, the wait stays at 10.
            // Only the next arm uses the new wait.
            lock (_lock) _wait = backoffMaximum > 0 ? Math.Min(_wait * 2, Math.Max(backoffMaximum, _seconds)) : _wait * 2;

            onConsole?.Invoke("SOLNOTECPolling.Failed, next in " + _wait);
        }

        private void arm()
        {
            _timer?.Dispose();
            // Once disposed, no new timer is made, so a timedOut that is running during Dispose
            // does not restart the chain.
            _timer = _disposed ? null : new SOLNOTECTimer(timedOut, _wait, false, lowPriority);
        }

        private void timedOut()
        {
            // An exception from the callback is reported and polling carries on. The timer is
            // rearmed only after the callback, so the wait counts from its end, and a Failed or
            // Succeeded called inside it already sets that next wait.
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onTimedout", e); }

            lock (_lock) arm();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
