/*
 * Base of the driver platforms. It declares the setup options, takes each configuration the host
 * applies (storing the values, marking what changed, handing the action and step to the callback
 * that useApply registered and returning the invalid options), switches the console with the debug
 * switch, retries links on a timer, and keeps the paired devices by device ID.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Platform
{
    public static class PlatformSOLNOTEC
    {
        /// <summary>
        /// The step and option IDs that establishSOLNOTEC declares.
        /// </summary>
        public const string platformSOLNOTECStep = "SOLNOTEC";
        public const string platformSOLNOTECCommunity = "SOLNOTECCommunity";
        public const string platformSOLNOTECSerial = "SOLNOTECSerial";
    }

    public class CPLLCSDKPlatform : IDisposable
    {
        public const string platformPollingInterval = "PollingInterval";
        public const string platformPollingBackoff = "PollingBackoff";
        /// <summary>
        /// The delay, in seconds, before a retry scheduled by linkAgain runs.
        /// </summary>
        public const int linkSeconds = 30;

        public Action<string> onConsole;
        /// <summary>
        /// The record's name appears in every console line and names the debug switch, so it must
        /// not be null.
        /// </summary>
        private readonly SOLNOTECBaseDevice _driverData;
        private readonly string _module;
        private readonly CPLLCSDKPlatformOptions _options;
        /// <summary>
        /// Filled by invalidOption during an apply and cleared at the start of the next one.
        /// </summary>
        private readonly ConfigurationItemErrors _invalid = new ConfigurationItemErrors();
        /// <summary>
        /// Keyed by device ID, and locked on itself for each read or write.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> _paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
        private readonly object _lockRetry = new object();
        /// <summary>
        /// Null until useApply runs. Without it, an apply only stores values and reports no errors.
        /// </summary>
        private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> _apply;
        private SOLNOTECDebugSwitch _debug;
        private SOLNOTECTimer _retry;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice driverData, string module, string id)
        {
            _driverData = driverData;
            _module = module;
            Id = id;
            _options = new CPLLCSDKPlatformOptions(this);
            // ApplyConfigurationItems is virtual, so an override in a platform class receives
            // every host apply.
            ConfigurationController = new DataDrivenConfigurationController(ApplyConfigurationItems);
        }

        public string Id { get; }

        /// <summary>The host's side of this platform's setup.</summary>
        public DataDrivenConfigurationController ConfigurationController { get; }

        public IReadOnlyList<CPLLCSDKPlatformExtension> PairedDevices
        {
            // A copy is returned under the lock, so callers iterate without holding it and a
            // pairing made meanwhile cannot break their loop.
            get { lock (_paired) return _paired.Values.ToList(); }
        }

        #region Options
        /// <summary>Starts the option declarations and the debug switch, on at start when debugOn.</summary>
        protected void beginPlatform(bool debugOn)
        {
            _debug = new SOLNOTECDebugSwitch(GetType().Assembly, _driverData.Name, debugOn);
            _debug.onChanged = on => handleDebug();
            _debug.onException = onException;
            _debug.Start();

            // handleDebug runs once here so onConsole matches the switch's starting state without
            // waiting for a change.
            handleDebug();
        }

        protected void endPlatform()
        {
            onConsole?.Invoke($"{_module} - {_driverData.Name} - {configurationItems().Count} options - {_driverData.URL}");
        }

        protected CPLLCSDKPlatformOptions platformOptions() => _options;

        protected IDictionary<string, CPLLCSDKOption> configurationItems() => _options.items;

        protected void establishSOLNOTEC()
        {
            // addStep sets the current step, so both SOLNOTEC options, and any added later without
            // their own step, fall under it.
            _options.addStep(PlatformSOLNOTEC.platformSOLNOTECStep);
            _options.addString(PlatformSOLNOTEC.platformSOLNOTECCommunity, "SOLNOTEC Community", "Community name of the SOLNOTEC account", string.Empty, false, false);
            _options.addString(PlatformSOLNOTEC.platformSOLNOTECSerial, "SOLNOTEC Serial", "Serial number of the SOLNOTEC account", string.Empty, false, false);
        }

        protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply)
        {
            _apply = apply;
        }

        protected ConfigurationItemErrors invalidItems() => _invalid;

        protected void invalidOption(string item, string message)
        {
            onConsole?.Invoke($"invalidOption - {item} - {message}");

            // A second message for the same item replaces the first.
            _invalid[item] = message;
        }

        /// <summary>The host applies a configuration: values are stored and compared, then the registered callback runs.</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} - ApplyConfigurationItems - {action} - {stepId}");

            // The lock serializes applies, so two applies cannot interleave their writes to option
            // values.
            lock (_options)
            {
                // Clearing first keeps errors from an earlier apply from being reported again.
                _invalid.Clear();

                foreach (var item in _options.items.Values)
                {
                    // A present, non-null value is taken. A present key whose value is null falls
                    // back to the default. An absent key keeps the current value. For example,
                    // with default "" and current "abc", {id: null} gives "" with Changed true,
                    // and an apply missing id keeps "abc" with Changed false.
                    var value = values.TryGetValue(item.Id, out var given) ? given?.Value ?? item.Default : item.Value;
                    item.Changed = !Equals(value, item.Value);
                    item.Value = value;
                }

                // The callback runs after every value is stored, so it sees all new values and
                // Changed flags, and its invalidOption calls feed the result.
                _apply?.Invoke(action, stepId);

                var errors = new ConfigurationItemErrors();
                // A copy is returned, so the next apply's Clear cannot empty errors a caller still
                // holds.
                foreach (var invalid in _invalid) errors[invalid.Key] = invalid.Value;

                return errors;
            }
        }
        #endregion
        #region Link
        /// <summary>Runs retry once after linkSeconds, replacing any retry not yet run.</summary>
        protected void linkAgain(Action retry)
        {
            lock (_lockRetry)
            {
                // Disposing the pending timer first means two calls within 30 seconds run retry
                // once, 30 seconds after the second call.
                _retry?.Dispose();
                _retry = new SOLNOTECTimer(retry, linkSeconds, false, false);
            }
        }

        /// <summary>Cancels any retry not yet run.</summary>
        protected void linkDone()
        {
            lock (_lockRetry)
            {
                _retry?.Dispose();
                _retry = null;
            }
        }

        /// <summary>A link or pairing round ended: every paired device shows its record again.</summary>
        protected void onEnd()
        {
            // This iterates a snapshot, so devices paired during the loop wait for the next round.
            foreach (var paired in PairedDevices) paired.Update();
        }
        #endregion
        #region Paired devices
        /// <summary>
        /// True only when the development licence file for this driver exists.
        /// </summary>
        protected bool testingDevices() => SOLNOTECLicenseFiles.isDevelopment();

        /// <summary>True for no device or one already paired.</summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            // A null device counts as already paired, so callers skip it.
            if (device == null) return true;

            lock (_paired) return _paired.ContainsKey(device.ID);
        }

        protected void establishPairedDevice(CPLLCSDKPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke($"establishPairedDevice - {device.ID} - {device.Name} - {category}");

            // A device with an ID already present replaces that entry in the map.
            lock (_paired) _paired[device.ID] = paired;

            // Link and onInitialize run outside the lock, so their publishing never blocks other
            // readers of the map.
            paired.Link();
            paired.onInitialize();
        }

        protected CPLLCSDKPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
        {
            lock (_paired) return device != null && _paired.TryGetValue(device.ID, out var paired) ? paired : null;
        }

        /// <summary>A device record changed: its paired device takes it and shows it.</summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            var paired = pairedDevice(device);

            // A record with no paired device is ignored, as is a null one.
            paired?.updateDevice(device);
            paired?.Update();
        }
        #endregion
        #region Reporting
        protected virtual void handleDebug()
        {
            // With the switch off, onConsole is null and every onConsole?.Invoke stays silent.
            // Paired devices copy onConsole when they are built, so only those built afterwards
            // follow a later change.
            onConsole = _debug != null && _debug.isOn ? (Action<string>)_debug.Log : null;
        }

        public void onError(string message)
        {
            // Errors are printed whether or not the debug switch is on.
            CrestronConsole.PrintLine($"{_driverData.Name} » {message}");
        }

        public void onException(string title, Exception e)
        {
            // Only the exception's type and message are printed, not its stack trace or inner
            // exceptions.
            CrestronConsole.PrintLine($"{_driverData.Name} » {title} » {e.GetType().Name}: {e.Message}");
        }
        #endregion
        public virtual void Dispose()
        {
            // The pending retry is cancelled first, so it cannot run against a platform being torn
            // down. Then each paired device runs its disposeWrapper.
            linkDone();
            _debug?.Dispose();

            foreach (var paired in PairedDevices) paired.Dispose();
        }
    }
}
