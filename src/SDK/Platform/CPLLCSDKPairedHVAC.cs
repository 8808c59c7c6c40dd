/*
 * Pairs an HVAC device as a thermostat entity: Link and Update show its modes, setpoints and
 * readings through a CPLLCSDKDeviceHVAC, and applied configuration goes through applyPaired.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// _hvac is replaced by updateDevice. Link's name, ToString and applyPaired all read the
        /// current one.
        /// </summary>
        private CPLLCHVACDevice _hvac;
        private readonly CPLLCSDKDeviceHVAC _deviceHVAC;

        /// <summary>
        /// hvac.ID is read before anything else, so a null hvac throws here. The settings are set
        /// before the device object exists, so the ui it publishes is "HVAC".
        /// </summary>
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice hvac, bool testing = false) : base(owner, hvac.ID)
        {
            Device = _hvac = hvac;
            Base = this;
            Entity = this;
            _module = "SOLNOTEC.SDK.Platform.CPLLCSDKPairedHVAC";
            isTesting = Settings.isTesting = testing;
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Thermostat;
            Settings.ui = "HVAC";
            Settings.isDevice = true;

            // Base is this entity, so the device object's properties and events land here.
            _deviceHVAC = new CPLLCSDKDeviceHVAC(Base, hvac);
            _deviceHVAC.establishAttributes(ApplyConfigurationItems);
        }

        public CPLLCHVACDevice HVAC => _hvac;

        public override string ToString() => $"Crestron.HVAC.Device_{_hvac.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The cast throws InvalidCastException if a record of another kind is passed.
            _hvac = (CPLLCHVACDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(Link)} - {nameof(CPLLCSDKPairedHVAC)} - {_hvac.Name} - {nameof(isTesting)} - {isTesting}");

            // The name is taken from the record before the device object links, so Name is set by
            // the time it is published.
            _name = _hvac.Name;
            _deviceHVAC.onConsole = toConsole;
            _deviceHVAC.onException = onException;
            _deviceHVAC.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The values are stored as properties first, then the state is shown again without
            // republishing name and ui. The result is always empty errors.
            return applyPaired(_hvac, action, stepId, values, () => applyPage(_deviceHVAC, _hvac, false));
        }

        public override void Update() => _deviceHVAC.update();

        /// <summary>
        /// onInitialize republishes name and ui, while Update and onUpdate publish the state only.
        /// </summary>
        public override void onInitialize() => _deviceHVAC.updateUIInitialize();

        public override void onUpdate() => _deviceHVAC.updateUI();
    }
}
