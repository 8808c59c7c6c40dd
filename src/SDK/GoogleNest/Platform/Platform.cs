/*
 * Links the processor to the cloud device service and pairs the devices it reports. The
 * constructor declares the setup options, wires the _nestSDK callbacks and registers applyOption.
 * An Activate, or an Edit of the service or SOLNOTEC step, that leaves no invalid items runs
 * activateOption and then publishes the live sign-in address. activateOption copies the
 * credentials into _nestSDK under _lockAdd, redeems any new one-time code, reads the saved token
 * and links; linkCheck then finishes, marks the code option invalid, or schedules deferLink
 * retries. Devices arrive through onAdd, and camera events reach their paired binary sensor
 * through onEvent.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.GoogleNest.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        #region Option names
        public const string platformGoogleNestStep = "GoogleNest";
        public const string platformGoogleNestId = "GoogleNestId";
        public const string platformGoogleNestClient = "GoogleNestClient";
        public const string platformGoogleNestSecret = "GoogleNestSecret";
        public const string platformGoogleNestSignIn = "GoogleNestSignIn";
        public const string platformGoogleNestCode = "GoogleNestCode";
        public const string platformGoogleNestSubscription = "GoogleNestSubscription";
        public const string platformPolling = "GoogleNestPolling";
        public const string platformFakeBase = "GoogleNestFakeBase";
        public const string storedAccessToken = "StoredAccessToken";
        public const string storedSignIn = "StoredSignIn";
        public const string storedState = "StoredState";
        public const string storedStateRequest = "Request";
        public const string storedStateValid = "Valid";
        #endregion
        #region Constructors
        /// <summary>
        /// Driver name and support link handed to the base class; it is static so the
        /// base-constructor call can use it.
        /// </summary>
        private static SOLNOTECBaseDevice _solnotecDriverData = new SOLNOTECBaseDevice
        {
            Name = "SOLNOTEC Connect Google Nest",
            URL = "https://drivers.example/support/SOLNOTEC_Connect_Google_Nest"
        };

        /// <summary>
        /// Options must be declared before useApply registers applyOption. A setup exception is
        /// reported through onException and not rethrown, so the driver object is still created.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, _solnotecDriverData, "SOLNOTEC.SDK.GoogleNest.Platform.Platform", "SOLNOTEC.Connect.Google.Nest")
        {
            try
            {
                establishOption();
                establishNestSDK();

                useApply(applyOption);
            }
            catch (Exception e)
            {
                onException("Constructor.Platform", e);
            }
        }
        public bool isLinked => _nestSDK.isLinked;
        #endregion
        #region Disposal
        /// <summary>
        /// Set after a link attempt in activateOption completes without throwing; later activations
        /// use it to skip relinking when nothing changed.
        /// </summary>
        private bool _refreshed;
        /// <summary>
        /// _loginFail is cleared before each Link or Retry and set by onInvalidToken during it.
        /// disposed makes activation, retries and failure handling return early.
        /// </summary>
        private volatile bool _loginFail, disposed;
        /// <summary>
        /// Serializes credential updates and link attempts between activateOption and deferLink.
        /// </summary>
        private readonly object _lockAdd = new object();
        private readonly SOLNOTECGoogleNest _nestSDK = new SOLNOTECGoogleNest();
        /// <summary>
        /// Cameras held back while no subscription is configured; deferSubscribe pairs them later.
        /// Access is guarded by locking the list itself.
        /// </summary>
        private readonly List<NestCamera> _eventCameras = new List<NestCamera>();

        public override void Dispose()
        {
            onConsole?.Invoke("Disposal");

            // Set before the SDK is disposed, so later activateOption, deferLink and linkCheck
            // calls stop instead of relinking.
            disposed = true;

            _nestSDK.Dispose();

            base.Dispose();
        }
        #endregion
        #region Debugging

        protected override void handleDebug()
        {
            onConsole?.Invoke("handleDebug - begin");

            base.handleDebug();

            // Hands the current onConsole to the SDK again after base debug handling, the same
            // call establishNestSDK makes at startup.
            _nestSDK.setConsole(onConsole);
        }
        #endregion
        #region Establish
        private void establishOption()
        {
            onConsole?.Invoke("establishOption");

            beginPlatform(false);

            platformOptions().addStep(platformGoogleNestStep);

            platformOptions().addString(platformGoogleNestId, "Google Nest Id", "The (Google) project id for which Google Nest authorization grants access", string.Empty, true, false);
            platformOptions().addString(platformGoogleNestClient, "Google Nest Client", "The (Google) client id for which Google Nest authorization grants access", string.Empty, true, false);
            platformOptions().addString(platformGoogleNestSecret, "Google Nest Secret", "The (Google) client secret for which Google Nest authorization grants access", string.Empty, true, false);

            platformOptions().addURL(platformGoogleNestSignIn, "Google Nest Sign-In", "HTTP address of Google Nest sign in address", SOLNOTECGoogleNest.defaultSignIn, SOLNOTECGoogleNest.defaultRedirect, true);
            platformOptions().addString(platformGoogleNestCode, "Google Nest Code", "(One time code) from the Google Nest sign in", string.Empty, false, false);

            platformOptions().addBoolean(platformPolling, "Google Nest Polling", "Enable/disable polling of Google Nest events", false, false, false);

            platformOptions().addString(platformGoogleNestSubscription, "Google Nest Subscription", "Google Device Access subscription", string.Empty, false, false);

            // The fake base URL option is declared only under a development license, and
            // activateOption reads it only under the same check; otherwise fakeBase stays empty.
            if (SOLNOTECLicenseFiles.isDevelopment())
            {
                platformOptions().addString(platformFakeBase, "Google Nest Fake Base URL", "Fake Google Nest API base URL", string.Empty, false, false);
            }

            // Hidden saved values: the client-prefixed refresh token, the last one-time code
            // redeemed, and the sign-off state that storedSignOff keeps.
            platformOptions().addSaved(storedAccessToken, string.Empty);
            platformOptions().addSaved(storedSignIn, string.Empty);
            platformOptions().addSaved(storedState, string.Empty);

            establishSOLNOTEC();

            platformOptions().addPolling(60, 30, 3600, true, platformPollingInterval, platformPollingBackoff, null);

            platformOptions().addTempScale(true, null);

            endPlatform();
        }
        #endregion
        #region Google Nest

        /// <summary>
        /// Must run before any activation. Link results come back only through these callbacks:
        /// onInvalidToken sets _loginFail, onToken saves the token, and onAdd, onUpdate and onEvent
        /// deliver devices and events.
        /// </summary>
        private void establishNestSDK()
        {
            onConsole?.Invoke("establishNestSDK");

            _nestSDK.onException = onException;
            _nestSDK.onError = onNestError;
            _nestSDK.onInvalidToken = onInvalidToken;
            _nestSDK.onToken = onSaveToken;
            _nestSDK.onAdd = onAdd;
            _nestSDK.onUpdate = onUpdate;
            _nestSDK.onEvent = onEvent;

            _nestSDK.setConsole(onConsole);
        }
        #endregion
        #region Apply
        private void applyOption(DataDrivenConfigurationController.ApplyConfigurationAction action, string step)
        {
            onConsole?.Invoke($"SOLNOTEC.SDK.GoogleNest.Platform.Platform - applyOption - {action} - {step}");

            var isActivate = action == DataDrivenConfigurationController.ApplyConfigurationAction.Activate;
            var isEdit = action == DataDrivenConfigurationController.ApplyConfigurationAction.Edit;
            // && binds tighter than ||. An Activate qualifies on any step, while an Edit needs the
            // service step or the SOLNOTEC step; both also need zero invalid items. Example: an
            // Edit on any other step does nothing here.
            if ((isActivate || isEdit && (step == platformGoogleNestStep || step == PlatformSOLNOTEC.platformSOLNOTECStep)) && invalidItems().Count == 0)
            {
                activateOption();
                subscribeEvents();
            }
        }

        /// <summary>
        /// Returns the trimmed value. It returns empty when the item was never declared, as with
        /// the fake base outside development, or when the value is null.
        /// </summary>
        private string configurationValue(string item)
        {
            if (!configurationItems().ContainsKey(item)) return string.Empty;

            return (platformOptions().getString(item) ?? string.Empty).Trim();
        }

        private void activateOption()
        {
            onConsole?.Invoke("activateOption");

            try
            {
                if (disposed) return;

                // Called first, the same call linkCheck makes when it stops, so an earlier link
                // cycle is closed before a new one starts.
                linkDone();

                string refreshToken;
                bool linked, linkFail;

                // Credentials and the link attempt run under _lockAdd so a deferLink retry cannot
                // interleave with new values.
                lock (_lockAdd)
                {
                    _nestSDK.projectId = configurationValue(platformGoogleNestId);
                    _nestSDK.clientId = configurationValue(platformGoogleNestClient);
                    _nestSDK.clientSecret = configurationValue(platformGoogleNestSecret);
                    _nestSDK.subscription = configurationValue(platformGoogleNestSubscription);
                    _nestSDK.fakeBase = SOLNOTECLicenseFiles.isDevelopment() ? configurationValue(platformFakeBase).TrimEnd('/') : string.Empty;
                    _nestSDK.pollingSeconds = platformOptions().getPollingSeconds(null);

                    // Each blank credential marks its own option invalid, so all missing fields
                    // show at once, and no sign-in or link is tried.
                    if (_nestSDK.projectId == string.Empty || _nestSDK.clientId == string.Empty || _nestSDK.clientSecret == string.Empty)
                    {
                        if (_nestSDK.projectId == string.Empty) invalidOption(platformGoogleNestId, "Google Nest Project Id Invalid");
                        if (_nestSDK.clientId == string.Empty) invalidOption(platformGoogleNestClient, "Google Nest Client Id Invalid");
                        if (_nestSDK.clientSecret == string.Empty) invalidOption(platformGoogleNestSecret, "Google Nest Client Secret Invalid");

                        return;
                    }

                    // When storedSignOff asks for it, the saved token is replaced by an empty one,
                    // so the check below demands a new sign-in.
                    if (storedSignOff()) onSaveToken(string.Empty);

                    // A false result has already marked the code option invalid. forceNewCode is
                    // true only when a new code was redeemed just now.
                    if (!validCodeCheck(out bool forceNewCode)) return;

                    refreshToken = storedAccess();

                    // Empty means no token is saved or it was saved for another client id; the
                    // user must sign in with a new code.
                    if (refreshToken == string.Empty)
                    {
                        invalidItems()[platformGoogleNestCode] = "Google Nest sign in required";

                        return;
                    }

                    // Releases any held cameras for pairing once a subscription is configured.
                    deferSubscribe();

                    // Skips relinking only when a link already ran, no new code was redeemed, no
                    // watched option changed, and the SDK reports linked and not refused.
                    if (_refreshed && !forceNewCode && !storedChanged() && _nestSDK.isLinked && !_nestSDK.isRefused) return;

                    // Reset so only an invalid-token callback from this Link counts as a login
                    // failure.
                    _loginFail = false;

                    linked = _nestSDK.Link(refreshToken);

                    linkFail = _loginFail || _nestSDK.isRefused;
                }

                // Runs outside the lock. options is true, so a failure marks the code option for
                // the user.
                linkCheck(linked, linkFail, true);

                _refreshed = true;
            }
            catch (Exception e)
            {
                onException("activateOption", e);
            }
        }

        /// <summary>
        /// True when any credential, subscription, fake base, or SOLNOTEC community or serial
        /// option changed; undeclared items count as unchanged.
        /// </summary>
        private bool storedChanged()
        {
            onConsole?.Invoke("storedChanged");

            return new string[] { platformGoogleNestId, platformGoogleNestClient, platformGoogleNestSecret, platformGoogleNestSubscription, platformFakeBase, PlatformSOLNOTEC.platformSOLNOTECCommunity, PlatformSOLNOTEC.platformSOLNOTECSerial }.Any(item => isConfigurationChanged(item));
        }

        /// <summary>
        /// Retry path scheduled through linkAgain. It calls Retry instead of Link and passes
        /// options false, so a retry never marks options invalid.
        /// </summary>
        private void deferLink()
        {
            onConsole?.Invoke("deferLink");

            try
            {
                if (disposed) return;

                bool linked, linkFail;

                lock (_lockAdd)
                {
                    _loginFail = false;

                    linked = _nestSDK.Retry();

                    linkFail = _loginFail || _nestSDK.isRefused;
                }

                linkCheck(linked, linkFail, false);
            }
            catch (Exception e)
            {
                onException("deferLink", e);
            }
        }

        /// <summary>
        /// Decision order: linked finishes and calls onEnd; after disposal nothing more happens; a
        /// login failure or refusal stops, marking the code option only on the options path.
        /// Invalid items also stop the options path. Otherwise another deferLink is scheduled.
        /// Example: linked false, failed false, options false leads to linkAgain, repeating until
        /// linked, failed or disposed.
        /// </summary>
        private void linkCheck(bool linked, bool failed, bool options)
        {
            onConsole?.Invoke($"SOLNOTEC.SDK.GoogleNest.Platform.Platform - linkCheck - {linked} - {failed} - {options}");

            if (linked)
            {
                linkDone();
                onEnd();

                return;
            }

            if (disposed) return;

            if (failed)
            {
                if (options) invalidOption(platformGoogleNestCode, "Google Nest sign-in expired or required");

                linkDone();

                return;
            }

            if (options && invalidItems().Count != 0)
            {
                linkDone();

                return;
            }

            linkAgain(deferLink);
        }

        private bool validCodeCheck(out bool forceNewCode)
        {
            onConsole?.Invoke("validCodeCheck");

            forceNewCode = false;

            // An empty code, or the same code last redeemed, returns true with forceNewCode false.
            // Example: the same code entered again on a later activation is not sent a second
            // time.
            var cleanedCode = SOLNOTECGoogleNest.codeFrom(configurationValue(platformGoogleNestCode));
            if (cleanedCode == string.Empty || cleanedCode == storedAccess(storedSignIn)) return true;

            // Recorded before redeeming, so an invalid code is not sent again until a different
            // one is entered. An expired code is cleared below.
            storedAccess(storedSignIn, cleanedCode);

            // signIn gives true on success, false for an invalid code and null for an expired one.
            var validCode = _nestSDK.signIn(cleanedCode);
            if (validCode is false)
            {
                invalidOption(platformGoogleNestCode, "Google Nest code invalid");

                return false;
            }

            if (validCode is null)
            {
                storedAccess(storedSignIn, string.Empty);

                invalidOption(platformGoogleNestCode, "Google Nest code expired");

                return false;
            }

            forceNewCode = true;

            return true;
        }

        private bool storedSignOff()
        {
            onConsole?.Invoke("storedSignOff");

            // The request state is storedStateRequest while the polling option is on, otherwise
            // storedStateValid. Example: the option turns on while the state is Valid, so signedIn
            // is false, true is returned and the token is cleared, and the state becomes Request.
            // The next activation sees Request and keeps the token, so sign-off happens once each
            // time the option turns on. An empty state with a saved token also counts as signed
            // in.
            var forceSignOut = configurationItems().ContainsKey(platformPolling) && platformOptions().getBool(platformPolling);
            var state = storedAccess(storedState);
            var request = forceSignOut ? storedStateRequest : storedStateValid;
            var signedIn = state == storedStateRequest || state == string.Empty && storedAccess() != string.Empty;
            if (request != state) storedAccess(storedState, request);

            return forceSignOut && !signedIn;
        }

        private void subscribeEvents()
        {
            onConsole?.Invoke("subscribeEvents");

            try
            {
                // Publishes the SDK's sign-in address as the option's live value and falls back to
                // defaultSignIn when it is empty.
                var pageSignIn = _nestSDK.signInAddress();

                platformOptions().setLive(platformGoogleNestSignIn, pageSignIn == string.Empty ? SOLNOTECGoogleNest.defaultSignIn : pageSignIn);
            }
            catch (Exception e)
            {
                onException("subscribeEvents", e);
            }
        }
        #endregion
        #region Google Nest SDK
        private void onInvalidToken()
        {
            onConsole?.Invoke("onInvalidToken");

            // Read by activateOption and deferLink right after Link or Retry returns.
            _loginFail = true;
        }

        private void onSaveToken(string refreshToken)
        {
            onConsole?.Invoke("onSaveToken");

            // Saved as client id, newline, token, so "abc" and "t1" are stored as "abc\nt1". A
            // null or empty token clears the saved value.
            storedAccess(storedAccessToken, string.IsNullOrEmpty(refreshToken) ? string.Empty : _nestSDK.clientId + '\n' + refreshToken);
        }

        private string storedAccess()
        {
            onConsole?.Invoke("storedAccess");

            var saved = storedAccess(storedAccessToken);
            var newline = saved.IndexOf('\n');
            // newline <= 0 rejects both a missing newline (-1) and an empty prefix (0). Example: with
            // "abc\nt1" saved, client "abc" gets "t1", and client "xyz" gets empty, so a new
            // sign-in is required.
            if (newline <= 0 || saved.Substring(0, newline) != _nestSDK.clientId) return string.Empty;

            return saved.Substring(newline + 1);
        }

        private string storedAccess(string item)
        {
            // A null saved value is read as empty.
            return platformOptions().getSaved(item, string.Empty) ?? string.Empty;
        }

        private void storedAccess(string item, string token)
        {
            onConsole?.Invoke($"storedAccess - {item}");

            try
            {
                // A null token is stored as empty. Storage failures are reported through
                // onException, not thrown.
                platformOptions().storeSaved(item, token ?? string.Empty, ConfigurationController);
            }
            catch (Exception e)
            {
                onException($"storedAccess - {item}", e);
            }
        }

        private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"onAdd - {device.ID} - {device.Name}");

            try
            {
                // Without a subscription a camera is only remembered once, with no duplicates, and
                // is not paired until deferSubscribe.
                if (device is NestCamera heldCamera && _nestSDK.subscription == string.Empty)
                {
                    lock (_eventCameras)
                    {
                        if (!_eventCameras.Contains(heldCamera)) _eventCameras.Add(heldCamera);
                    }

                    return;
                }

                // Devices that filterPairedDevice rejects, or that are already handled, are not
                // paired again.
                if (filterPairedDevice(device)) return;

                if (device is NestThermostat thermostat)
                {
                    var hvac = new CPLLCSDKPairedHVAC(this, thermostat, testingDevices());
                    establishPairedDevice(hvac, device, hvac.UxCategory);
                }

                if (device is NestCamera camera)
                {
                    // The camera's events list feeds a "Recent Events" binary sensor, and onEvent
                    // later asks it whether an event was found.
                    var eventSensor = new CPLLCSDKPairedBinarySensor(this, camera, testingDevices(), "Recent Events", "Person", "Motion", "Sound", "Sound", camera.events, null, null);
                    establishPairedDevice(eventSensor, camera, eventSensor.UxCategory);
                }

                // onEnd runs only once the SDK is linked.
                if (_nestSDK.isLinked) onEnd();
            }
            catch (Exception e)
            {
                onException("onAdd", e);
            }
        }

        private void deferSubscribe()
        {
            onConsole?.Invoke($"deferSubscribe - Subscription - {_nestSDK.subscription}");
            if (_nestSDK.subscription == string.Empty) return;

            List<NestCamera> deferAdd;

            lock (_eventCameras)
            {
                // The list is copied and cleared under the lock, and onAdd then runs outside it.
                // Because the subscription is now set, onAdd pairs each camera instead of holding
                // it again.
                deferAdd = _eventCameras.ToList();
                _eventCameras.Clear();
            }

            foreach (var camera in deferAdd) onAdd(camera);

            // onEnd runs once after the batch, and only if any camera was added.
            if (deferAdd.Count > 0) onEnd();
        }

        private void onEvent(NestCamera camera, string eventValue)
        {
            onConsole?.Invoke($"onEvent - {camera.Name} - {eventValue}");

            try
            {
                // A camera with no paired binary sensor, such as one still held back, gives null,
                // and eventFound is false.
                var device = pairedDevice(camera) as CPLLCSDKPairedBinarySensor;
                var eventFound = device?.deviceEvent(eventValue) ?? false;

                onConsole?.Invoke($"SOLNOTEC.SDK.GoogleNest.Platform.Platform - onEvent - {camera.Name} - {eventValue} - {eventFound}");
            }
            catch (Exception e)
            {
                onException("onEvent", e);
            }
        }

        private void onNestError(string message)
        {
            onError(message);
        }

        private bool isConfigurationChanged(string item)
        {
            // Undeclared items count as unchanged.
            return configurationItems().ContainsKey(item) && configurationItems()[item].Changed;
        }
        #endregion
    }
}
