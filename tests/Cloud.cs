// The driver's SDK object pointed at the cloud replacement through its fakeBase, as the Platform
// sets it under a development licence; each test gets its own server.
using NestCloud;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.GoogleNest.Platform;
using Crestron.DeviceDrivers.SDK;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Each test builds its own instance, so every test gets a fresh server and driver; Dispose
    /// closes the driver before the server.
    /// </summary>
    sealed class Cloud : IDisposable
    {
        public readonly NestCloudServer Server = new NestCloudServer();
        public readonly SOLNOTECGoogleNest Nest = new SOLNOTECGoogleNest();
        /// <summary>
        /// Added and Tokens are filled by driver callbacks and locked on each add.
        /// </summary>
        public readonly List<SOLNOTECBaseDevice> Added = new List<SOLNOTECBaseDevice>();
        public readonly List<string> Tokens = new List<string>();
        /// <summary>
        /// Counted with Interlocked by the invalid-token callback; tests read it to see how often a
        /// new sign-in was asked for.
        /// </summary>
        public int InvalidTokens;

        public Cloud(bool events = false)
        {
            Server.Start();
            Nest.projectId = "project-1";
            Nest.clientId = "client-1";
            Nest.clientSecret = "secret-1";
            Nest.fakeBase = Server.BaseUrl;
            // Only with events on does the driver get a subscription name to pull camera events
            // from.
            if (events) Nest.subscription = Server.SubscriptionName;
            Nest.holdSeconds = 5;
            Nest.onAdd = d => { lock (Added) Added.Add(d); };
            Nest.onToken = t => { lock (Tokens) Tokens.Add(t); };
            Nest.onInvalidToken = () => Interlocked.Increment(ref InvalidTokens);
        }

        /// <summary>Signs in with a fresh one-time code and links with the refresh token it gave.</summary>
        public Cloud Linked()
        {
            // signIn returns a nullable bool, so comparing with true treats null as failure too;
            // Link then uses the refresh token signIn kept.
            if (Nest.signIn(Server.IssueCode()) != true || !Nest.Link(Nest.refreshToken)) throw new InvalidOperationException("not linked");
            return this;
        }

        public T Device<T>(string id) where T : SOLNOTECBaseDevice
        {
            // Locks the driver's own device dictionary; an unknown id throws KeyNotFoundException
            // and a wrong type an InvalidCastException.
            lock (Nest.Devices) return (T)Nest.Devices[id];
        }

        public static Platform NewPlatform() => new Platform(new DriverControllerCreationArgs("test"), new DriverImplementationResources());

        /// <summary>
        /// Checks the condition every 50 ms and returns false once more than the given seconds
        /// (default 10) have passed, so callers wrap it in Assert.True.
        /// </summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Nest.Dispose();
            Server.Dispose();
        }
    }
}
