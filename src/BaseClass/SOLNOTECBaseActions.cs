/*
 * Base of the driver's cloud clients: the callbacks through which a client reports devices,
 * errors and its link, and the link state that the platform reads.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action<string> onError;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidToken;

        public bool isLinked { get; set; }

        public bool isOnline { get; set; }

        public virtual int pollingSeconds { get; set; } = 60;

        public virtual void Dispose()
        {
            isLinked = false;
        }
    }
}
