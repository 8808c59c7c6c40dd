// Sends every request meant for the real service's hosts to a port where nothing answers, so no
// test reaches the network; the cloud replacement is reached directly through fakeBase.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Tests
{
    static class Setup
    {
        [ModuleInitializer]
        internal static void NoNetwork()
        {
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1");
            // Tests wait on blocking calls; enough pool threads keep the driver's timers on time.
            ThreadPool.SetMinThreads(64, 64);
        }
    }
}
