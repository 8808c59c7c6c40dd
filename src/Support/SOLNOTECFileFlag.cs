/*
 * A flag that is set while a file of the given name exists in the given folder beside the driver;
 * once started it looks every 5 seconds and raises onChanged when that changes.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        private readonly string _path;
        private SOLNOTECTimer _timer;

        public SOLNOTECFileFlag(string name, string scope)
        {
            _path = Path.Combine(AppContext.BaseDirectory, scope, name);
        }

        public bool isSet { get; private set; }

        public void Start()
        {
            check();
            _timer = new SOLNOTECTimer(check, 5, true, true);
        }

        private void check()
        {
            try
            {
                bool set = File.Exists(_path);
                if (set == isSet) return;

                isSet = set;
                onChanged?.Invoke(set);
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag " + _path, e); }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
