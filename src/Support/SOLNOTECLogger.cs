/*
 * Hands logged messages to displayMessage while started.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;
        /// <summary>
        /// Volatile, so a Start or Stop on one thread is seen by Log on another without a lock.
        /// Messages logged while stopped are dropped, not queued.
        /// </summary>
        private volatile bool _started;

        public void Start() { _started = true; }

        public void Stop() { _started = false; }

        public void Log(string message)
        {
            if (_started) displayMessage?.Invoke(message);
        }
    }
}
