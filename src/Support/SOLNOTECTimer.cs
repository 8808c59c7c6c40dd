/*
 * Runs an action once after a wait, or again after every wait when repeat is set, until disposed.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action _action;
        private readonly bool _lowPriority;
        private Timer _timer;

        public SOLNOTECTimer(Action action, double seconds, bool repeat, bool lowPriority)
        {
            _action = action;
            _lowPriority = lowPriority;

            // A negative wait becomes 0, which fires at once. With repeat and a wait of 0 the
            // period is also 0, and System.Threading.Timer then fires only once.
            var wait = TimeSpan.FromSeconds(Math.Max(0, seconds));
            _timer = new Timer(fire, null, wait, repeat ? wait : Timeout.InfiniteTimeSpan);
        }

        private void fire(object state)
        {
            // A callback queued before Dispose sees _timer as null and skips the action.
            if (_timer == null) return;

            // The priority is set on the pool thread and restored in finally, so the thread goes
            // back to Normal even when the action throws.
            if (_lowPriority) Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            try { _action(); }
            finally { if (_lowPriority) Thread.CurrentThread.Priority = ThreadPriority.Normal; }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
