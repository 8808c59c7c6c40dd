/*
 * Wraps a button device as a paired sensor-category extension. The constructor sets fixed UI
 * settings, then builds the CPLLCSDKDeviceButton and hands it ApplyConfigurationItems so applied
 * values reach applyPaired. Link, Trigger and the panel refreshes pass to that object, and
 * disposal reaches it through disposeWrapper.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        #region Constructor
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            // The extension serves as its own base and entity.
            Base = this;
            Entity = this;

            // Lets base disposal reach the button object through dispose.
            disposeWrapper = dispose;

            _module = "SOLNOTEC.SDK.Device.Device.ButtonDevice.CPLLCSDKPairedButton";

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Sensor;

            Settings.ui = "BUTTON";

            Settings.isDevice = true;
            // A cover type already set is kept; only an empty one defaults to "BUTTON". textClose
            // then takes whichever value results.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "BUTTON" : Settings.coverType;
            Settings.textClose = Settings.coverType;

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "Inherent Base HMI (Roomview)";

            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            // The button object is built only after all settings are in place, so it starts from
            // the final configuration.
            deviceButton(new CPLLCSDKDeviceButton(Base, this.device()));

            // Configuration applied to the button object comes back through
            // ApplyConfigurationItems to applyPaired.
            deviceButton().establishAttributes(ApplyConfigurationItems);
            deviceButton().establishProperties();
        }
        #endregion
        #region Variables
        private SOLNOTECButtonDevice _device;

        private SOLNOTECButtonDevice device() { return _device; }

        private void device(SOLNOTECButtonDevice value) { _device = value; }

        private CPLLCSDKDeviceButton _deviceButton;

        private CPLLCSDKDeviceButton deviceButton() { return _deviceButton; }

        private void deviceButton(CPLLCSDKDeviceButton value) { _deviceButton = value; }

        public override string ToString()
        {
            return $"Crestron.Button.Device_{device().Name}";
        }
        #endregion
        #region Paired pool
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"updateDevice - {this.device().Name} - updated");

            // The cast throws if the device is not a button device.
            this.device((SOLNOTECButtonDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(Link)} - {nameof(CPLLCSDKPairedButton)} - {device().Name} - {nameof(isTesting)} - {isTesting}");

            _name = device().Name;

            deviceButton().onConsole = toConsole;
            deviceButton().onException = onException;

            deviceButton().Link();
        }

        /// <summary>
        /// user appears only in the log; every call fires the same button event.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($"updateDevice - {device().Name} - {nameof(Trigger)} - {user}");

            deviceButton().triggerEvent();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(device(), action, stepId, values, sharedApplied);
        }
        #endregion
        #region Control surface
        public override void onInitialize() => deviceButton().updateUIInitialize();

        public override void onUpdate() => deviceButton().updateUI();
        #endregion
        #region Disposal
        private void dispose()
        {
            // Null-safe, so disposal before the button object exists does nothing.
            deviceButton()?.Dispose();
        }
        #endregion
        #region Event handlers
        private void sharedApplied()
        {
            // Only refreshes the page with the button record. This class has no onApplied
            // callback.
            applyPage(deviceButton(), device(), false);
        }
        #endregion
    }
}
