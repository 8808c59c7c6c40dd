/*
 * Wraps a relay device as a paired binary sensor that the platform uses for camera events. Link
 * copies the name and routes the relay object's console and exceptions through this extension;
 * Update and the panel refreshes pass to it. deviceEvent lets the platform report an event by
 * name, and applied configuration flows through applyPaired into sharedApplied.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        #region Constructor
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string ui, string coverType, string textOpen, string textClose, string textDefault, List<string> events, string iconOpen, string iconClose)
            : base(owner, device.ID)
        {
            Device = device;
            _sensor = device;
            Base = this;
            Entity = this;
            _module = "SOLNOTEC.SDK.Platform.CPLLCSDKPairedBinarySensor";
            isTesting = Settings.isTesting = testing;
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Sensor;

            Settings.ui = ui;
            Settings.isDevice = true;
            Settings.coverType = coverType;
            Settings.textOpen = textOpen;
            Settings.textClose = textClose;
            Settings.textDefault = textDefault;
            Settings.iconOpen = iconOpen;
            Settings.iconClose = iconClose;

            deviceRelay(new CPLLCSDKDeviceRelay(Base, device, events));
            deviceRelay().establishAttributes(ApplyConfigurationItems);
        }
        #endregion
        #region Variables
        private SOLNOTECRelayDevice _sensor;

        private SOLNOTECRelayDevice sensor() { return _sensor; }

        private void sensor(SOLNOTECRelayDevice value) { _sensor = value; }

        private CPLLCSDKDeviceRelay _deviceRelay;

        private CPLLCSDKDeviceRelay deviceRelay() { return _deviceRelay; }

        private void deviceRelay(CPLLCSDKDeviceRelay value) { _deviceRelay = value; }

        /// <summary>
        /// Read-only view of the current relay record, which updateDevice replaces.
        /// </summary>
        public SOLNOTECRelayDevice Sensor { get { return sensor(); } }

        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        public override string ToString()
        {
            return $"Crestron.BinarySensor.Device_{sensor().Name}";
        }
        #endregion
        #region Paired
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"updateDevice - {sensor().Name} - updated");

            // The cast throws if the device is not a relay device.
            sensor((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(Link)} - {nameof(CPLLCSDKPairedBinarySensor)} - {sensor().Name} - {nameof(isTesting)} - {isTesting}");

            _name = sensor().Name;

            deviceRelay().onConsole = toConsole;
            deviceRelay().onException = onException;

            deviceRelay().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(sensor(), action, stepId, values, sharedApplied);
        }

        public override void Update() => deviceRelay().update();
        #endregion
        #region Control surface
        public override void onInitialize() => deviceRelay().updateUIInitialize();

        public override void onUpdate() => deviceRelay().updateUI();

        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($"updateDevice - {sensor().Name} - {nameof(deviceEvent)} - {name}");

            // Returns false when there is no relay object or when it does not find the named
            // event.
            return deviceRelay()?.deviceEvent(name) ?? false;
        }
        #endregion
        #region Event handlers
        private void sharedApplied()
        {
            // Applies the page with the sensor record and true, then shows the display before
            // raising onApplied.
            applyPage(deviceRelay(), sensor(), true);

            showDisplay();

            onApplied?.Invoke(this);
        }
        #endregion
    }
}
