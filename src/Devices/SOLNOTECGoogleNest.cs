/*
 * Signs in with an OAuth 2.0 authorization code, keeps the refresh and access tokens, and fills a
 * device map from the device API, reporting changes through the base class's callbacks. Link
 * rebuilds the HTTP clients, gets a bearer token through AuthHeaders, lists the devices, then
 * starts a backoff poll that runs Poll and, when a subscription is set, a chain of one-shot timers
 * that pulls Pub/Sub messages. ReadMessages decodes and acknowledges pulled messages, and
 * HandleEvent routes each one to trait updates or camera events. Camera events are deduplicated,
 * and motion and person events are held on by a timer for each camera. mTokenLock guards the
 * tokens, mPollingLock the API client and backoff count, and mTimerLock the poll and pull timers;
 * Dispose sets mStopping under mTimerLock so that later starts and re-arms back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Devices are keyed by the last path segment of their resource name, and the same key is used
    /// in events, holds and mTimeWhen.
    /// </summary>
    public class SOLNOTECGoogleNest : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        public const string cApiUrl = "https://smartdevicemanagement.googleapis.com/v1/";
        public const string cTokenHost = "https://www.googleapis.com/";
        public const string cTokenPath = "oauth2/v4/token";
        public const string cPubSubUrl = "https://pubsub.googleapis.com/v1/";
        public const string cAuthHost = "https://nestservices.google.com/";
        public const string cRedirect = "https://www.google.com";
        /// <summary>
        /// The sign-in option's address before credentials give the full one, and where the
        /// sign-in leads back to with the code.
        /// </summary>
        public const string defaultSignIn = cAuthHost;
        public const string defaultRedirect = cRedirect;
        /// <summary>
        /// The two scopes are separated by a space; signInAddress escapes the whole string, so the
        /// space is sent as %20.
        /// </summary>
        public const string cScope = "https://www.googleapis.com/auth/sdm.service https://www.googleapis.com/auth/pubsub";
        /// <summary>
        /// Read without a lock by the timer callbacks, signIn and Poll. It is set only in Dispose
        /// and never cleared, so a disposed instance refuses every later Link.
        /// </summary>
        volatile bool mStopping = false;
        readonly object mTimerLock = new object();
        readonly object mTokenLock = new object();
        readonly object mPollingLock = new object();
        /// <summary>
        /// One hold timer per camera ID; a new motion or person event disposes and replaces it.
        /// </summary>
        readonly Dictionary<string, SOLNOTECTimer> mHolds = new Dictionary<string, SOLNOTECTimer>();
        /// <summary>
        /// Works with mRecentEventIds as a window over the last 200 event keys: the set answers
        /// lookups and the queue gives the eviction order.
        /// </summary>
        readonly Queue<string> mRecentEvents = new Queue<string>();
        readonly HashSet<string> mRecentEventIds = new HashSet<string>();
        /// <summary>
        /// The latest timestamp applied to each device's traits; a trait update stamped earlier
        /// than this is dropped.
        /// </summary>
        readonly Dictionary<string, DateTime> mTimeWhen = new Dictionary<string, DateTime>();
        /// <summary>
        /// IDs of listed devices that matched neither the thermostat nor the camera traits, so
        /// their messages do not trigger a new listing.
        /// </summary>
        readonly HashSet<string> mSkipped = new HashSet<string>();
        SOLNOTECHttp mApi = null;
        SOLNOTECHttp mLogin = null;
        SOLNOTECHttp mPull = null;
        SOLNOTECPolling mPolling = null;
        SOLNOTECTimer mPullTimer = null;
        /// <summary>
        /// Raised by StartEvents and StopEvents. Each pull chain captures the value it started with
        /// and stops once the two differ, so a timer from an earlier link cannot keep pulling.
        /// </summary>
        int mPullGeneration = 0;
        string mRefreshToken = string.Empty;
        string mAccessToken = string.Empty;
        DateTime mTokenExpires = DateTime.MinValue;
        /// <summary>
        /// Set by Fetch: true after a no-answer or Later outcome, or after a token failure that was
        /// not a refusal. Poll uses it to let one such failure pass without marking devices
        /// unavailable.
        /// </summary>
        bool mTransient = false;
        /// <summary>
        /// Counts Poll failures while they stay transient; it is reset by a good poll and by Link.
        /// </summary>
        int mBackoffCount = 0;
        /// <summary>
        /// Counts consecutive 401 and no-answer pulls to choose the pull back-off; it is reset by
        /// an Ok pull and by StartEvents.
        /// </summary>
        int mPullIsLate = 0;
        /// <summary>
        /// The last text reported by PullProblem, so a failure that repeats on every 300 s round is
        /// reported only once.
        /// </summary>
        string mPullError = string.Empty;
        /// <summary>
        /// Called with the refresh token after signIn and whenever the token endpoint hands out a
        /// different one, so the host can store it.
        /// </summary>
        public Action<string> onToken;
        /// <summary>
        /// Called once for each camera event that gets past RememberEvent, with one of the
        /// NestCamera event constants.
        /// </summary>
        public Action<NestCamera, string> onEvent;
        public string projectId
        {
            get { return sProjectId; }
            // Each setter turns null into an empty string and trims, so the rest of the code
            // compares against string.Empty.
            set { sProjectId = (value ?? string.Empty).Trim(); }
        }
        string sProjectId = string.Empty;
        public string clientId
        {
            get { return sClientId; }
            set { sClientId = (value ?? string.Empty).Trim(); }
        }
        string sClientId = string.Empty;
        public string clientSecret
        {
            get { return sClientSecret; }
            set { sClientSecret = (value ?? string.Empty).Trim(); }
        }
        string sClientSecret = string.Empty;
        public string subscription
        {
            get { return sSubscription; }
            set { sSubscription = (value ?? string.Empty).Trim(); }
        }
        string sSubscription = string.Empty;
        /// <summary>
        /// When set, all four hosts are swapped for paths under this base; see ApiUrl and the three
        /// methods after it.
        /// </summary>
        public string fakeBase
        {
            get { return sFakeBase; }
            set { sFakeBase = (value ?? string.Empty).Trim(); }
        }
        string sFakeBase = string.Empty;
        /// <summary>
        /// EventHappened holds motion and person states for at least 5 seconds, whatever smaller
        /// value is set here.
        /// </summary>
        public int holdSeconds
        {
            get { return iHoldSeconds; }
            set { iHoldSeconds = value; }
        }
        int iHoldSeconds = 30;
        /// <summary>
        /// Read only by StartPolling, so a change takes effect on the next Link.
        /// </summary>
        public override int pollingSeconds
        {
            get { return iPollingSeconds; }
            set { iPollingSeconds = value; }
        }
        int iPollingSeconds = 60;
        /// <summary>
        /// True after the token endpoint declines the refresh token. It blocks AuthHeaders, Retry
        /// and so every request until signIn or Link clears it.
        /// </summary>
        public bool isRefused
        {
            get { return bRefused; }
        }
        bool bRefused = false;
        void SetIsRefused(bool b) { bRefused = b; }
        public bool isEventsOn
        {
            get { return bEventsOn; }
        }
        bool bEventsOn = false;
        void SetIsEventsOn(bool b) { bEventsOn = b; }
        public string refreshToken
        {
            get { return mRefreshToken; }
        }
        /// <summary>
        /// The dictionary itself is the lock object for every access in this class.
        /// </summary>
        public Dictionary<string, SOLNOTECBaseDevice> Devices
        {
            get { return dDevices; }
        }
        Dictionary<string, SOLNOTECBaseDevice> dDevices = new Dictionary<string, SOLNOTECBaseDevice>();
        void SetDevices(Dictionary<string, SOLNOTECBaseDevice> d) { dDevices = d; }
        /// <summary>
        /// With fakeBase "X/" the trailing slash is trimmed first, giving "X/sdmapi/v1/".
        /// </summary>
        string ApiUrl()
        {
            if (fakeBase != string.Empty) return fakeBase.TrimEnd('/') + "/sdmapi/v1/";
            return cApiUrl;
        }
        string TokenHost()
        {
            if (fakeBase != string.Empty) return fakeBase.TrimEnd('/') + "/oauth/";
            return cTokenHost;
        }
        /// <summary>
        /// With fakeBase set, pull requests go to the same path as the device API.
        /// </summary>
        string PullUrl()
        {
            if (fakeBase != string.Empty) return fakeBase.TrimEnd('/') + "/sdmapi/v1/";
            return cPubSubUrl;
        }
        string AuthHost()
        {
            if (fakeBase != string.Empty) return fakeBase.TrimEnd('/') + "/oauth/";
            return cAuthHost;
        }
        /// <summary>
        /// Pushes the console to the clients and devices that exist now; clients and devices made
        /// later copy onConsole when they are created.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.setConsole");
            if (mApi != null)
                mApi.onConsole = console;
            if (mLogin != null)
                mLogin.onConsole = console;
            if (mPull != null)
                mPull.onConsole = console;
            if (mPolling != null)
                mPolling.onConsole = console;
            lock (Devices)
            {
                foreach (SOLNOTECBaseDevice device in Devices.Values)
                {
                    device.onConsole = console;
                }
            }
        }
        /// <summary>
        /// For "enterprises/p/devices/abc" this returns "abc"; a string with no slash comes back
        /// whole, and null gives an empty string.
        /// </summary>
        public static string idOf(string name)
        {
            string s = name ?? string.Empty;
            int i = s.LastIndexOf('/');
            if (i >= 0) return s.Substring(i + 1);
            return s;
        }
        /// <summary>
        /// Returns null for objects, arrays and missing tokens, so callers can chain ?? with a
        /// default.
        /// </summary>
        public static string text(JToken t)
        {
            if (!(t is JValue)) return null;
            return SOLNOTECJson.text(t, null, false);
        }
        /// <summary>
        /// A non-blank custom name wins; otherwise room "Hall" with kind "Camera" gives "Hall
        /// Camera"; null when both are blank.
        /// </summary>
        public static string nameOf(JObject traits, string room, string kind)
        {
            string custom = text(traits?["sdm.devices.traits.Info"]?["customName"]);
            if (!string.IsNullOrEmpty(custom?.Trim())) return custom.Trim();
            if (!string.IsNullOrEmpty(room?.Trim())) return room.Trim() + " " + kind;
            return null;
        }
        /// <summary>
        /// Accepts either the bare code or the whole redirected address.
        /// "...?code=a%2Fb&amp;scope=x" gives "a/b", and text with no "code=" is returned trimmed.
        /// </summary>
        public static string codeFrom(string pasted)
        {
            string s = (pasted ?? string.Empty).Trim();
            int i = s.IndexOf("code=", StringComparison.Ordinal);
            if (i < 0) return s;
            string code = s.Substring(i + 5);
            int amp = code.IndexOf('&');
            if (amp >= 0) code = code.Substring(0, amp);
            return Uri.UnescapeDataString(code).Trim();
        }
        /// <summary>
        /// Empty when projectId or clientId is blank; access_type=offline with prompt=consent asks
        /// for a refresh token in the answer.
        /// </summary>
        public string signInAddress()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.signInAddress");
            if (string.IsNullOrEmpty(projectId?.Trim()) || string.IsNullOrEmpty(clientId?.Trim()))
                return string.Empty;
            return AuthHost() + "view/" + Uri.EscapeDataString(projectId.Trim())
                + "?redirect_uri=" + Uri.EscapeDataString(cRedirect)
                + "&access_type=offline&prompt=consent&response_type=code&client_id=" + Uri.EscapeDataString(clientId.Trim())
                + "&scope=" + Uri.EscapeDataString(cScope);
        }
        /// <summary>
        /// Each call makes a new client bound to the token host; the caller disposes it, except for
        /// mLogin, which AuthHeaders keeps.
        /// </summary>
        SOLNOTECHttp TokenServer(int timeout)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.TokenServer " + timeout);
            SOLNOTECHttp server = new SOLNOTECHttp(false, true);
            server.onConsole = onConsole;
            server.onException = onException;
            server.Link(TokenHost(), timeout, "https");
            return server;
        }
        /// <summary>
        /// Three-way result: true for an Ok answer that holds access_token; null for NoAnswer or
        /// Later, meaning try again; false for any other outcome, or an Ok without access_token.
        /// json is parsed whatever the outcome so error details can be read, and it stays null on
        /// an empty or unparsable body.
        /// </summary>
        bool? PostToken(SOLNOTECHttp server, string form, out JObject json)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.PostToken");
            json = null;
            string body = server.postString(cTokenPath, form, null, "application/x-www-form-urlencoded");
            try { json = string.IsNullOrEmpty(body) ? null : JObject.Parse(body); }
            catch { json = null; }
            switch (server.Outcome)
            {
                case HttpOutcome.Ok:
                    return json?["access_token"] != null;
                case HttpOutcome.NoAnswer:
                case HttpOutcome.Later:
                    return null;
                default:
                    return false;
            }
        }
        /// <summary>
        /// A string error such as "invalid_grant" gives "=invalid_grant"; an object error reads its
        /// message, so {"error":{"message":"x"}} gives "=x". Anything else gives an empty string.
        /// </summary>
        static string TokenReason(JObject json)
        {
            string e = text(json?["error"]);
            if (e == null) e = text(json?["error"]?["message"]) ?? text(json?["error"]);
            if (!string.IsNullOrEmpty(e))
                return "=" + e;
            return string.Empty;
        }
        /// <summary>
        /// Exchanges a pasted code for tokens. It returns false on blank inputs, a declined code or
        /// a missing refresh_token; null while stopping, on a transient answer or on an exception;
        /// true once the tokens are stored and the refusal is cleared. It starts no polling; that
        /// happens only in Link.
        /// </summary>
        public bool? signIn(string pasted)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.signIn");
            if (mStopping) return null;
            string code = codeFrom(pasted);
            if (code == string.Empty || clientId == string.Empty || clientSecret == string.Empty) return false;
            try
            {
                using (SOLNOTECHttp server = TokenServer(20))
                {
                    JObject json;
                    string form = SOLNOTECHttp.form("client_id", clientId.Trim(), "client_secret", clientSecret.Trim(),
                        "code", code, "grant_type", "authorization_code", "redirect_uri", cRedirect);
                    bool? status = PostToken(server, form, out json);
                    if (status != true)
                    {
                        if (onError != null) onError(status == false ? "SOLNOTECGoogleNest.signIn: token declined" + TokenReason(json) : "SOLNOTECGoogleNest.signIn: " + (server.Answered ? server.Status.ToString() : server.NoAnswerReason) + " (will retry)");
                        return status;
                    }
                    string refresh = text(json["refresh_token"]) ?? string.Empty;
                    if (refresh == string.Empty) { if (onError != null) onError("SOLNOTECGoogleNest.signIn: no refresh_token"); return false; }
                    lock (mTokenLock)
                    {
                        mRefreshToken = refresh;
                        mAccessToken = text(json["access_token"]) ?? string.Empty;
                        // A missing expires_in counts as 3599 seconds.
                        mTokenExpires = DateTime.UtcNow.AddSeconds(((int?)json["expires_in"]) ?? 3599);
                        SetIsRefused(false);
                    }
                    // Called after mTokenLock is released, so the handler may call back into this
                    // object.
                    if (onToken != null) onToken(refresh);
                    return true;
                }
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.signIn", e); }
            return null;
        }
        /// <summary>
        /// Tests a refresh token with a refresh grant on a throwaway client and gives PostToken's
        /// three-way result. The access token it gets back is not kept, and no state changes.
        /// </summary>
        public bool? checkLogin(string token)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.checkLogin");
            if (string.IsNullOrEmpty(token?.Trim())) return false;
            try
            {
                using (SOLNOTECHttp server = TokenServer(10))
                {
                    JObject json; return PostToken(server, RefreshGrant(token.Trim()), out json);
                }
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.checkLogin", e); }
            return null;
        }
        /// <summary>
        /// Builds the refresh_token grant form used by checkLogin and AuthHeaders.
        /// </summary>
        string RefreshGrant(string token)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Revoke");
            return SOLNOTECHttp.form("client_id", clientId.Trim(), "client_secret", clientSecret.Trim(),
                "refresh_token", token, "grant_type", "refresh_token");
        }
        /// <summary>
        /// Runs callbacks that were queued while a lock was held, each in its own try so one
        /// failing handler does not stop the rest, then empties the list.
        /// </summary>
        void Run(List<Action> actions)
        {
            foreach (Action action in actions)
            {
                try { action(); }
                catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.Run", e); }
            }
            actions.Clear();
        }
        /// <summary>
        /// Returns true once a usable access token is set on both clients. The cached token is
        /// reused unless force is set or fewer than 300 s remain; one expiring in 299 s is
        /// refreshed. A decline sets isRefused and queues onError and onInvalidToken; a transient
        /// failure is only logged. Callbacks go into actions so they run after mTokenLock is
        /// released.
        /// </summary>
        bool AuthHeaders(List<Action> actions, bool force)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.AuthHeaders " + force);
            lock (mTokenLock)
            {
                if (mStopping || mRefreshToken == string.Empty) return false;
                if (isRefused) return false;
                if (!force && mAccessToken != string.Empty && DateTime.UtcNow.AddSeconds(300) < mTokenExpires)
                {
                    mApi?.AddBearerAuthentication(mAccessToken);
                    mPull?.AddBearerAuthentication(mAccessToken);
                    return true;
                }
                JObject json;
                SOLNOTECHttp server = mLogin;
                // mLogin is created on first need and reused only under mTokenLock, the same lock
                // Dispose takes to dispose it.
                if (server == null) server = mLogin = TokenServer(20);
                bool? status = PostToken(server, RefreshGrant(mRefreshToken), out json);
                if (status != true)
                {
                    if (status == false)
                    {
                        SetIsRefused(true);
                        string s = "Google Nest: refresh_token was refused" + TokenReason(json) + " - sign in again";
                        actions.Add(() => { if (onError != null) onError(s); });
                        actions.Add(() => { if (onInvalidToken != null) onInvalidToken(); });
                    }
                    else if (onConsole != null) onConsole("SOLNOTECGoogleNest.AuthHeaders: " + (server.Answered ? server.Status.ToString() : server.NoAnswerReason) + " (will retry)");
                    return false;
                }
                mAccessToken = text(json["access_token"]) ?? string.Empty;
                mTokenExpires = DateTime.UtcNow.AddSeconds(((int?)json["expires_in"]) ?? 3599);
                string refresh = text(json["refresh_token"]);
                // The endpoint may rotate the refresh token; it is stored and reported only when
                // it is present and different.
                if (!string.IsNullOrEmpty(refresh) && refresh != mRefreshToken)
                {
                    mRefreshToken = refresh;
                    actions.Add(() => { if (onToken != null) onToken(refresh); });
                }
                mApi?.AddBearerAuthentication(mAccessToken);
                mPull?.AddBearerAuthentication(mAccessToken);
            }
            return true;
        }
        /// <summary>
        /// Restarts everything: it stops the poll and the pull chain, swaps in the token, rebuilds
        /// the clients, gets an access token and lists the devices. Any failure marks every device
        /// unavailable and returns false; success starts the poll and the pull chain again.
        /// </summary>
        public bool Link(string refreshToken)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Link " + projectId + " every " + pollingSeconds + " " + subscription);
            if (mStopping) return false;
            try
            {
                if (onBegin != null) onBegin();
                StopPolling();
                StopEvents();
                isLinked = false;
                SetIsEventsOn(false);
                string token = (refreshToken ?? string.Empty).Trim();
                lock (mTokenLock)
                {
                    // A different token makes the cached access token useless, so clearing it
                    // forces AuthHeaders to refresh.
                    if (token != mRefreshToken) mAccessToken = string.Empty;
                    mRefreshToken = token;
                    SetIsRefused(false);
                }
                if (token == string.Empty || projectId == string.Empty || clientId == string.Empty || clientSecret == string.Empty)
                {
                    AbandonDevices(); if (onEnd != null) onEnd(); return false;
                }
                lock (mPollingLock)
                {
                    if (mStopping) return false;
                    if (mApi != null) mApi.Dispose();
                    mApi = new SOLNOTECHttp(false, true);
                    mApi.onConsole = onConsole; mApi.onException = onException;
                    mApi.Link(ApiUrl(), 20, "https");
                    CloseHttp(mPull);
                    mPull = new SOLNOTECHttp(false, true);
                    mPull.onConsole = onConsole; mPull.onException = onException;
                    // The pull client waits up to 90 s; PullEvents treats a no-answer that took at
                    // least 85 s as this timeout and pulls again after 1 s.
                    mPull.Link(PullUrl(), 90, "https");
                }
                List<Action> pending = new List<Action>();
                bool headers = AuthHeaders(pending, false);
                Run(pending);
                // Devices from earlier links stay in the map; AbandonDevices only marks them
                // unavailable.
                if (!headers || !EnumerateDevices())
                {
                    AbandonDevices(); if (onEnd != null) onEnd(); return false;
                }
                lock (mPollingLock)
                {
                    mBackoffCount = 0;
                }
                StartPolling();
                StartEvents();
                // Stays false if Dispose began while linking.
                isLinked = !mStopping;
                if (onEnd != null) onEnd();
                return isLinked;
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.Link", e); }
            try { AbandonDevices(); if (onEnd != null) onEnd(); }
            catch (Exception m) { if (onException != null) onException("SOLNOTECGoogleNest.Link", m); }
            return false;
        }
        /// <summary>
        /// Relinks with the stored token; after a refusal it returns false until signIn or Link
        /// clears isRefused.
        /// </summary>
        public bool Retry()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Retry");
            if (mStopping || isRefused || mRefreshToken == string.Empty) return false;
            return Link(mRefreshToken);
        }
        /// <summary>
        /// mStopping is set first so that timers and starts back out. Then the timers, holds and
        /// thermostat fans stop, and the clients go last. Devices stay in the map.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Dispose");
            lock (mTimerLock) { mStopping = true; }
            StopPolling();
            StopEvents();
            lock (mHolds)
            {
                foreach (SOLNOTECTimer hold in mHolds.Values) hold.Dispose();
                mHolds.Clear();
            }
            lock (Devices)
            {
                foreach (NestThermostat t in Devices.Values.OfType<NestThermostat>()) t.forcePending();
            }
            lock (mPollingLock)
            {
                if (mApi != null) { mApi.Dispose(); mApi = null; }
                CloseHttp(mPull);
                mPull = null;
            }
            lock (mTokenLock)
            {
                if (mLogin != null) { mLogin.Dispose(); mLogin = null; }
            }
            isLinked = false;
        }
        /// <summary>
        /// Detaches the callbacks before disposing, since PullEvents reads mPull without a lock and
        /// may still be using this client on the timer thread.
        /// </summary>
        void CloseHttp(SOLNOTECHttp http)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.CloseHttp");
            if (http == null) return;
            http.onException = null; http.onConsole = null;
            http.Dispose();
        }
        /// <summary>
        /// Runs the queued error and token callbacks only after Fetch has released mPollingLock.
        /// </summary>
        JObject Fetch(string label, Func<string> call)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Fetch " + label);
            List<Action> pending = new List<Action>();
            JObject json = Fetch(label, call, pending);
            Run(pending);
            return json;
        }
        /// <summary>
        /// Calls call under mPollingLock and judges the result by mApi's Outcome and Status. Ok
        /// gives the parsed string, or an empty object when it is empty or unparsable. Any other
        /// outcome sets isOnline to false, records whether it was transient, queues an error that
        /// names the status or the no-answer reason, and returns null.
        /// </summary>
        JObject Fetch(string label, Func<string> call, List<Action> pending)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Fetch " + label);
            lock (mPollingLock)
            {
                if (mApi == null || mStopping) return null;
                for (int attempt = 0; attempt < 2; attempt++) // a 401 means the access token has gone: get another once, then go again
                {
                    // A token failure counts as transient unless the token was refused, so Poll
                    // may spare it once.
                    if (!AuthHeaders(pending, attempt > 0)) { isOnline = false; mTransient = !isRefused; return null; }
                    string body = call();
                    HttpOutcome outcome = mApi.Outcome;
                    int status = mApi.Status;
                    isOnline = outcome == HttpOutcome.Ok;
                    if (isOnline) { mTransient = false; try { return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body); } catch { return new JObject(); } }
                    if (status == 401 && attempt == 0) continue;
                    JObject json = null; try { json = string.IsNullOrEmpty(body) ? null : JObject.Parse(body); } catch { json = null; }
                    mTransient = outcome == HttpOutcome.Later || outcome == HttpOutcome.NoAnswer;
                    // 429 gets the quota wording; other statuses append any error text from the
                    // body.
                    string reason = status == 429 ? " (over the quota for requests)" : TokenReason(json);
                    string message = "Google Nest: " + label + ": " + (status > 0 ? status.ToString() : mApi.NoAnswerReason) + " (will retry)" + reason;
                    pending.Add(() => { if (onError != null) onError(message); });
                    return null;
                }
                return null;
            }
        }
        /// <summary>
        /// Returns true for any Ok answer, even one with no devices array. It adds and updates
        /// devices but never removes one that the answer leaves out.
        /// </summary>
        bool EnumerateDevices()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.EnumerateDevices");
            try
            {
                string project = Uri.EscapeDataString(projectId.Trim());
                JObject json = Fetch("EnumerateDevices", () => mApi.getString(ApiUrl() + "enterprises/" + project + "/devices", null));
                if (json == null) return false;
                JArray devices = json["devices"] as JArray;
                if (devices != null) foreach (JObject device in devices.OfType<JObject>()) IntroduceDevice(device);
                return true;   /* even a home with no device is a good answer */
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.EnumerateDevices", e); }
            return false;
        }
        /// <summary>
        /// A ThermostatMode trait makes a thermostat, and any of the four camera traits makes a
        /// camera; any other device is recorded in mSkipped. The room is the first non-blank
        /// displayName among the parent relations. A known device just rereads its traits, and
        /// onUpdate fires only when they changed.
        /// </summary>
        void IntroduceDevice(JObject device)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.IntroduceDevice " + text(device?["name"]));
            string resource = text(device["name"]) ?? string.Empty;
            string kind = text(device["type"]) ?? string.Empty;
            JObject traits = device["traits"] as JObject ?? new JObject();
            JArray parents = device["parentRelations"] as JArray;
            string room = (parents == null) ? null
                : parents.OfType<JObject>().Select(p => text(p["displayName"])).FirstOrDefault(p => !string.IsNullOrEmpty(p?.Trim()));
            string id = idOf(resource);
            if (id == string.Empty) return;
            SOLNOTECBaseDevice have;
            lock (Devices) Devices.TryGetValue(id, out have);
            if (have == null)
            {
                SOLNOTECBaseDevice made = null;
                if (traits["sdm.devices.traits.ThermostatMode"] != null) made = new NestThermostat(this, resource, traits, room);
                else if (traits["sdm.devices.traits.CameraLiveStream"] != null || traits["sdm.devices.traits.CameraEventImage"] != null || traits["sdm.devices.traits.CameraEvents"] != null || traits["sdm.devices.traits.CameraMotion"] != null) made = new NestCamera(resource, kind, traits, room);
                if (made == null) { lock (mSkipped) mSkipped.Add(id); return; }
                made.onConsole = onConsole; made.onException = onException;
                // Checked again under the lock, so two threads introducing the same ID add one
                // device; the loser's object is dropped before any callback.
                lock (Devices) { if (Devices.ContainsKey(id)) return; Devices[id] = made; }
                (made as NestThermostat)?.update(traits, room, true);
                (made as NestCamera)?.update(traits, room, true);
                onConsole?.Invoke(string.Format("SOLNOTECGoogleNest: {0}", made));
                onAdd?.Invoke(made);
            }
            else
            {
                bool changed = false;
                if (have is NestThermostat) changed = ((NestThermostat)have).update(traits, room, true);
                if (have is NestCamera) changed = ((NestCamera)have).update(traits, room, true);
                if (changed) onUpdate?.Invoke(have);
            }
        }
        /// <summary>
        /// Passes resource to Fetch as the path under ApiUrl and feeds the answer to
        /// IntroduceDevice; device is used only for the log line.
        /// </summary>
        void ReadDevice(SOLNOTECBaseDevice device, string resource)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.ReadDevice " + device.Name);
            JObject json = Fetch("EnumerateDevices", () => mApi.getString(ApiUrl() + resource, null));
            if (json != null) IntroduceDevice(json);
        }
        /// <summary>
        /// Replaces any earlier polling object. Poll runs every pollingSeconds, with backoffMaximum
        /// set to 300, and Poll reports each outcome back through Succeeded or Failed.
        /// </summary>
        void StartPolling()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.StartPolling every " + pollingSeconds + " seconds");
            lock (mTimerLock)
            {
                if (mStopping) return;
                mPolling?.Dispose();
                mPolling = new SOLNOTECPolling();
                mPolling.onConsole = onConsole; mPolling.onException = onException;
                mPolling.onTimedout = Poll;
                mPolling.backoffMaximum = 300;
                mPolling.Start(pollingSeconds);
            }
        }
        /// <summary>
        /// Detaches the poller under mTimerLock and disposes it outside the lock.
        /// </summary>
        void StopPolling()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.StopPolling");
            SOLNOTECPolling p;
            lock (mTimerLock) { p = mPolling; mPolling = null; }
            p?.Dispose();
        }
        /// <summary>
        /// Relists the devices. A non-transient failure marks them unavailable at once, while
        /// transient failures are spared once in a row.
        /// </summary>
        public void Poll()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.Poll");
            if (mStopping) return;
            bool got = EnumerateDevices();
            bool countBackoff;
            lock (mPollingLock)
            {
                if (got) mBackoffCount = 0;
                // First transient failure: mBackoffCount is 0, 0 > 0 is false, the count becomes 1
                // and the devices are kept. The second one finds 1 > 0 and abandons them.
                countBackoff = !got && (!mTransient || (mBackoffCount++) > 0);
            }
            if (countBackoff) AbandonDevices();
            SOLNOTECPolling p = mPolling;
            if (p == null) return;
            if (got) p.Succeeded(); else p.Failed();
        }
        /// <summary>
        /// Works on a copy so the callbacks run outside the Devices lock, and calls onUpdate only
        /// for devices that were still available.
        /// </summary>
        void AbandonDevices()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.AbandonDevices");
            List<SOLNOTECBaseDevice> lost; lock (Devices) lost = Devices.Values.ToList();
            foreach (SOLNOTECBaseDevice device in lost.Where(d => d.isAvailable)) { device.isAvailable = false; onUpdate?.Invoke(device); }
        }
        /// <summary>
        /// When Fetch fails, it rereads the device, drops the optimistic values, reports an update
        /// and returns false. On success it rereads only while pull events are off; otherwise the
        /// new state is left to arrive through HandleEvent.
        /// </summary>
        internal bool WriteThermostat(NestThermostat target, string command, JObject body)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.WriteThermostat " + target?.Name + " " + command + " " + body?.ToString(Formatting.None));
            if (target == null) return false;
            try
            {
                JObject request = new JObject { { "command", command }, { "params", body ?? new JObject() } };
                if (Fetch(target.Name + " " + command, () => mApi.postString(ApiUrl() + target.resource + ":executeDevice", request.ToString(Formatting.None), null, "application/json")) == null)
                {
                    ReadDevice(target, target.resource);
                    target.revert();
                    onUpdate?.Invoke(target);
                    return false;
                }
                if (!isEventsOn) ReadDevice(target, target.resource);
                return true;
            }
            catch (Exception e) { if (onException != null) onException("Nest event " + command, e); }
            return false;
        }
        /// <summary>
        /// Reports the failed command, then calls revert and reports the thermostat
        /// again.
        /// </summary>
        internal void FailThermostat(NestThermostat target, string command)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.FailThermostat " + target?.Name + " " + command);
            if (onError != null) onError("Google Nest: " + target?.Name + "=" + command);
            if (target == null) return;
            target.revert();
            if (onUpdate != null) onUpdate(target);
        }
        /// <summary>
        /// Does nothing without a subscription. The first pull runs after 0.5 s and carries the new
        /// generation in its closure.
        /// </summary>
        void StartEvents()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.StartEvents " + subscription);
            if (string.IsNullOrEmpty(subscription?.Trim())) return;
            lock (mTimerLock)
            {
                if (mStopping) return;
                int owner = ++mPullGeneration;
                mPullIsLate = 0;
                mPullTimer = new SOLNOTECTimer(() => PullEvents(owner), 0.5, false, false);
            }
        }
        /// <summary>
        /// Raising the generation makes a pull already in progress skip its result and its re-arm
        /// once the request returns.
        /// </summary>
        void StopEvents()
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.StopEvents");
            SOLNOTECTimer parked;
            lock (mTimerLock) { ++mPullGeneration; parked = mPullTimer; mPullTimer = null; }
            parked?.Dispose();
        }
        /// <summary>
        /// Schedules the next one-shot pull unless the instance is stopping or owner is from an
        /// older generation.
        /// </summary>
        void ReArm(int owner, double wait)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.ReArm " + wait);
            lock (mTimerLock)
            {
                if (mStopping || owner != mPullGeneration) return;
                mPullTimer?.Dispose();
                mPullTimer = new SOLNOTECTimer(() => PullEvents(owner), wait, false, false);
            }
        }
        /// <summary>
        /// Every run ends in ReArm from finally, so each live generation keeps exactly one pending
        /// pull. Waits: Ok gives 0.1 s after messages or a 10 s answer, otherwise 5; a 401
        /// refreshes the token and waits 1 s, then 60; other refusals and unknown outcomes report
        /// and wait 300; Later and exceptions wait 30.
        /// </summary>
        void PullEvents(int owner)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.PullEvents");
            double wait = 5;
            try
            {
                if (mStopping || owner != mPullGeneration) return;
                SOLNOTECHttp http = mPull;
                if (http == null) return;
                List<Action> pending = new List<Action>();
                bool signedIn = AuthHeaders(pending, false);
                Run(pending);
                // The return still passes through finally, so the chain re-arms with this wait.
                if (!signedIn) { wait = isRefused ? 300 : 30; return; }
                DateTime from = DateTime.UtcNow;
                string path = subscription.Trim().TrimStart('/');
                string body = http.postString(path + ":pull", "{\"maxMessages\":20}", null, "application/json");
                // Checked again after the blocking request, which may have outlasted a StopEvents
                // or a new Link.
                if (owner != mPullGeneration) return;
                switch (http.Outcome)
                {
                    case HttpOutcome.Ok:
                        if (!isEventsOn && onConsole != null) onConsole("Nest events on: the subscription is reached");
                        SetIsEventsOn(true);
                        mPullError = string.Empty;
                        mPullIsLate = 0;
                        int messages = ReadMessages(body, http, path);
                        double d = (DateTime.UtcNow - from).TotalSeconds;
                        // A pull that returned nothing after 3 s waits 5 s; one that took 12 s, or
                        // brought any message, pulls again after 0.1 s.
                        wait = (messages > 0 || d >= 10) ? 0.1 : 5;
                        break;
                    case HttpOutcome.Refused:
                        if (http.Status == 401)
                        {
                            List<Action> pendingRefusal = new List<Action>();
                            AuthHeaders(pendingRefusal, true);
                            Run(pendingRefusal);
                            // The first 401 in a row retries after 1 s; later ones wait 60 s until
                            // an Ok pull resets the count.
                            int late = Interlocked.Increment(ref mPullIsLate);
                            wait = (late == 1) ? 1 : 60;
                        }
                        else
                        {
                            PullProblem("the subscription did not answer (" + http.Status + "), no more suffering");
                            wait = 300;
                        }
                        break;
                    case HttpOutcome.NoAnswer:
                        // A short failure waits 30·2^n with n capped at 4: 30, 60, 120 and 240 s,
                        // then 480, which is cut to 300.
                        wait = ((DateTime.UtcNow - from).TotalSeconds >= 85) ? 1 : Math.Min(300d, 30 * Math.Pow(2, Math.Min(mPullIsLate++, 4)));
                        break;
                    case HttpOutcome.Later:
                        wait = 30;
                        break;
                    default:
                        PullProblem(http.Status == 404 ? "the subscription name is wrong" : "the subscription did not answer (" + http.Status + "), no more suffering");
                        wait = 300;
                        break;
                }
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.PullEvents", e); wait = 30; }
            finally { ReArm(owner, wait); }
        }
        /// <summary>
        /// Reports only when the text differs from the last report. It always turns events off, so
        /// WriteThermostat goes back to rereading devices after commands.
        /// </summary>
        void PullProblem(string problem)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.PullProblem " + problem);
            if (problem != mPullError)
            {
                if (onError != null) onError("Google Nest pull of " + subscription + " " + problem);
            }
            mPullError = problem;
            SetIsEventsOn(false);
        }
        /// <summary>
        /// Collects the ackId of every message, even one that fails to decode, and acknowledges
        /// them all in one request. Each data field is base64 UTF-8 JSON. An unparsable body throws
        /// to PullEvents, which acknowledges nothing and waits 30 s. The count includes messages
        /// that failed.
        /// </summary>
        int ReadMessages(string body, SOLNOTECHttp http, string path)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.ReadMessages");
            if (string.IsNullOrEmpty(body)) return 0;
            List<JObject> messages = (JObject.Parse(body)["receivedMessages"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            JArray acks = new JArray();
            foreach (JObject received in messages)
            {
                string ackId = text(received["ackId"]);
                if (!string.IsNullOrEmpty(ackId)) acks.Add(ackId);
                try
                {
                    string data = text(received["message"]?["data"]);
                    if (!string.IsNullOrEmpty(data)) HandleEvent(JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(data))));
                }
                catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.HandleMessage", e); }
            }
            if (acks.Count > 0)
            {
                http.postString(path + ":acknowledge", new JObject { { "ackIds", acks } }.ToString(Formatting.None), null, "application/json");
                if (http.Outcome != HttpOutcome.Ok)
                {
                    // Unacknowledged messages come back later; RememberEvent absorbs repeated
                    // camera events.
                    if (onConsole != null) onConsole("Nest acknowledge not sent (" + http.Status + " " + http.NoAnswerReason + ") -> redelivered");
                }
            }
            return messages.Count;
        }
        /// <summary>
        /// A relationUpdate message causes a full listing instead. An update for an unknown
        /// device relists unless the ID is in mSkipped. Traits are applied unless stamped earlier
        /// than the last applied ones, and camera events older than 120 s are dropped.
        /// </summary>
        void HandleEvent(JObject message)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.HandleEvent " + message?.ToString(Formatting.None));
            if (message["relationUpdate"] != null) { EnumerateDevices(); return; }
            JObject update = message["resourceUpdate"] as JObject;
            if (update == null) return;
            string id = idOf(text(update["name"]));
            SOLNOTECBaseDevice device;
            lock (Devices) Devices.TryGetValue(id, out device);
            if (device == null)
            {
                bool skipped;
                lock (mSkipped) skipped = mSkipped.Contains(id);
                if (!skipped) EnumerateDevices();
                return;
            }
            DateTime at = DateTime.UtcNow;
            string stamp = text(message["timestamp"]);
            DateTime then;
            // timestamp is read as UTC; if it is missing or unparsable the receipt time is used,
            // and the message is neither checked against mTimeWhen nor stored in it.
            bool dated = DateTime.TryParse(stamp ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out then);
            if (dated) at = then;
            JObject traits = update["traits"] as JObject;
            if (traits != null)
            {
                lock (mTimeWhen)
                {
                    DateTime last;
                    // Only a strictly earlier stamp is dropped, so an update with the same stamp
                    // is still applied.
                    if (dated && mTimeWhen.TryGetValue(id, out last) && at < last) { if (onConsole != null) onConsole("Nest event " + device.Name + " " + stamp + " older than the talking: it closes the watch instead"); traits = null; }
                    else if (dated) mTimeWhen[id] = at;
                }
            }
            if (traits != null)
            {
                NestThermostat t = device as NestThermostat;
                if (t != null && t.update(traits, null, false)) onUpdate?.Invoke(t);
                NestCamera m = device as NestCamera;
                if (m != null && m.update(traits, null, false)) onUpdate?.Invoke(m);
            }
            JObject events = update["events"] as JObject;
            NestCamera camera = device as NestCamera;
            if (events == null || camera == null) return;
            if (dated && (DateTime.UtcNow - at).TotalSeconds > 120) { if (onConsole != null) onConsole("Nest event " + camera.Name + " " + stamp + " old: left behind"); return; }
            foreach (JProperty property in events.Properties())
            {
                string type = EventType(property.Name);
                if (type == null) continue;
                // Falls back from eventId to the event's session ID, then the message's. With none
                // of them the key is "id||type", so later unnamed events of that type on the same
                // camera are dropped until the key is evicted.
                string ev = text(property.Value?["eventId"]) ?? (text(property.Value?["eventSessionId"]) ?? text(message["eventSessionId"]) ?? string.Empty);
                string key = id + "|" + ev + "|" + type;
                if (RememberEvent(key)) EventHappened(camera, type);
            }
        }
        /// <summary>
        /// Maps the four known event names to the camera constants; null makes HandleEvent skip any
        /// other name.
        /// </summary>
        static string EventType(string name)
        {
            switch (name)
            {
                case "sdm.devices.events.CameraMotion.Motion": return NestCamera.evMotion;
                case "sdm.devices.events.CameraPerson.Person": return NestCamera.evPerson;
                case "sdm.devices.events.CameraSound.Sound": return NestCamera.evSound;
                case "sdm.devices.events.DoorbellChime.Chime": return NestCamera.evRing;
                default: return null;
            }
        }
        /// <summary>
        /// True only the first time a key appears among the last 200 kept. The 201st distinct key
        /// evicts the oldest, which could then pass again.
        /// </summary>
        bool RememberEvent(string key)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.RememberEvent " + key);
            lock (mRecentEventIds)
            {
                if (!mRecentEventIds.Add(key)) return false;
                mRecentEvents.Enqueue(key);
                while (mRecentEvents.Count > 200) mRecentEventIds.Remove(mRecentEvents.Dequeue());
                return true;
            }
        }
        /// <summary>
        /// Motion and person switch the hold on and restart its timer, and onUpdate fires only when
        /// isOn was false before; sound and doorbell events only reach onEvent. A holdSeconds of 2
        /// still holds for 5 s.
        /// </summary>
        void EventHappened(NestCamera camera, string type)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.EventHappened " + camera.Name + " " + type);
            if (type == NestCamera.evMotion || type == NestCamera.evPerson)
            {
                bool wasOn = camera.isOn;
                camera.update(true);
                lock (mHolds)
                {
                    SOLNOTECTimer old;
                    if (mHolds.TryGetValue(camera.ID, out old)) old.Dispose(); // another event holds it again, the wait starts over
                    // No timer is made once stopping, since Dispose clears mHolds under this same
                    // lock.
                    if (!mStopping) mHolds[camera.ID] = new SOLNOTECTimer(() => ClearCameraEvents(camera), Math.Max(5, holdSeconds), false, false);
                }
                if (!wasOn) onUpdate?.Invoke(camera);
            }
            onEvent?.Invoke(camera, type);
        }
        /// <summary>
        /// Runs when a hold timer fires: it forgets the timer, switches the hold off and reports
        /// the camera, passing any exception to onException.
        /// </summary>
        void ClearCameraEvents(NestCamera camera)
        {
            if (onConsole != null)
                onConsole("SOLNOTECGoogleNest.ClearCameraEvents " + camera.Name);
            try
            {
                lock (mHolds) mHolds.Remove(camera.ID);
                camera.update(false);
                onUpdate?.Invoke(camera);
            }
            catch (Exception e) { if (onException != null) onException("SOLNOTECGoogleNest.ClearCameraEvents", e); }
        }
    }
}
