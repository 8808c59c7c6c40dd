/*
 * Wraps an appliance as a paired platform extension built from the appliance record and a
 * CPLLCSDKDeviceAppliance that does the panel work. Link copies the name and routes that object's
 * console and exceptions through this extension; Update, onInitialize, onUpdate and alert pass
 * straight to it. Applied configuration goes through applyPaired, whose callback sharedApplied
 * applies the page and then raises onApplied.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        #region Constructor
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, string uxType, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            _appliance = device;
            Base = this;
            Entity = this;
            _module = "SOLNOTEC.SDK.Platform.CPLLCSDKPairedAppliance";
            isTesting = Settings.isTesting = testing;
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Appliance;

            ovenType(uxType, out string itemHmiCategories, out string itemStatusType);
            Settings.ui = itemHmiCategories;
            Settings.coverType = itemStatusType;
            Settings.isDevice = true;

            deviceAppliance(new CPLLCSDKDeviceAppliance(Base, device));
            deviceAppliance().establishAttributes(ApplyConfigurationItems);
        }
        #endregion
        #region Variables
        private SOLNOTECApplianceDevice _appliance;
        private CPLLCSDKDeviceAppliance _deviceAppliance;

        private SOLNOTECApplianceDevice appliance() { return _appliance; }

        private void appliance(SOLNOTECApplianceDevice value) { _appliance = value; }

        private CPLLCSDKDeviceAppliance deviceAppliance() { return _deviceAppliance; }

        private void deviceAppliance(CPLLCSDKDeviceAppliance value) { _deviceAppliance = value; }

        /// <summary>
        /// Raised after each applied configuration, once the page has been applied.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        public override string ToString()
        {
            return $"Crestron.Appliance.Device_{appliance().Name}";
        }
        #endregion
        #region Utilities
        private static void ovenType(string uxType, out string itemHmiCategories, out string itemStatusType)
        {
            // Matching ignores case and spaces, so "Micro Wave" becomes "microwave". A null or
            // unknown type falls to the generic values, which fill both outputs.
            var ux = (uxType ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty);

            switch (ux)
            {
                case "microwave":
                    itemHmiCategories = PlatformPairedItems.itemBaseHmiMicrowave;
                    itemStatusType = PlatformPairedItems.itemPairedMicrowave;
                    break;

                case "oven":
                    itemHmiCategories = PlatformPairedItems.itemBaseHmiOven;
                    itemStatusType = PlatformPairedItems.itemPairedOven;
                    break;

                default:
                    itemHmiCategories = PlatformPairedItems.itemBaseHmiGeneric;
                    itemStatusType = PlatformPairedItems.itemBaseHmiGeneric;
                    break;
            }
        }
        #endregion
        #region Paired pool
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"updateDevice - {appliance().Name} - updated");

            // The cast throws if the device is not an appliance.
            appliance((SOLNOTECApplianceDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(Link)} - {nameof(CPLLCSDKPairedAppliance)} - {appliance().Name} - {nameof(isTesting)} - {isTesting}");

            _name = appliance().Name;

            deviceAppliance().onConsole = toConsole;
            deviceAppliance().onException = onException;

            deviceAppliance().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // sharedApplied runs as the callback once applyPaired has applied the values.
            return applyPaired(appliance(), action, stepId, values, sharedApplied);
        }

        public override void Update() => deviceAppliance().update();
        #endregion
        #region Control surface
        public override void onInitialize() => deviceAppliance().updateUIInitialize();

        public override void onUpdate() => deviceAppliance().updateUI();

        public bool alert(string name)
        {
            onConsole?.Invoke($"updateDevice - {appliance().Name} - {nameof(alert)} - {name}");

            // Returns the device object's result for the named alert.
            return deviceAppliance().alert(name);
        }
        #endregion
        #region Event handlers
        private void sharedApplied()
        {
            // Passes no device record and false, unlike the binary sensor, which passes its sensor
            // and true.
            applyPage(deviceAppliance(), null, false);

            onApplied?.Invoke(this);
        }
        #endregion
    }
}
