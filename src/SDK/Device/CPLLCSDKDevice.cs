/*
 * Device objects: each shows one device record on its owner entity. Link and the UI refreshes
 * publish the record's state; the subclasses add what their kind of device reports.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The owner receives every property and event this object produces. Link and
    /// updateUIInitialize publish the name and ui before the state, while update and updateUI
    /// publish the state only.
    /// </summary>
    public class CPLLCSDKDevice : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECBaseDevice record;

        public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice record)
        {
            this.owner = owner;
            this.record = record;
        }

        /// <summary>The host's configuration of this device, once establishAttributes ran.</summary>
        public DataDrivenConfigurationController Attributes { get; private set; }

        /// <summary>
        /// Attributes stays null until this runs. CPLLCSDKPairedHVAC passes its own
        /// ApplyConfigurationItems, so applies made through this controller reach the paired
        /// entity.
        /// </summary>
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            Attributes = new DataDrivenConfigurationController(apply);
        }

        public void establishProperties()
        {
            owner.SetProperty("name", record?.Name);
            // The ui value is read from the owner's settings at call time, so it must be set
            // before Link. CPLLCSDKPairedHVAC sets it to "HVAC" in its constructor.
            owner.SetProperty("ui", owner.Settings.ui);
        }

        public virtual void Link()
        {
            onConsole?.Invoke($"{GetType().Name}.Link - {record?.Name}");

            // updateUI is virtual, so Link also publishes whatever an override such as the HVAC
            // one adds.
            updateUIInitialize();
        }

        public void update() => updateUI();

        public void updateUIInitialize()
        {
            establishProperties();
            updateUI();
        }

        public virtual void updateUI()
        {
            // With no record nothing is published by this base version.
            if (record == null) return;

            owner.SetProperty("online", record.isAvailable);
            owner.SetProperty("isOn", record.isOn);
        }

        public virtual void Dispose()
        {
        }
    }

    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        /// <summary>
        /// A null events list becomes an empty one, so deviceEvent then returns false for every
        /// name.
        /// </summary>
        private readonly List<string> _events;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay, List<string> events) : base(owner, relay)
        {
            _events = events ?? new List<string>();
        }

        /// <summary>True when the named event is one this sensor reports; it is then raised on the owner.</summary>
        public bool deviceEvent(string name)
        {
            // The match uses exact string equality, so "Motion" and "motion" are different events.
            if (!_events.Contains(name)) return false;

            owner.RaiseEvent(name);

            return true;
        }
    }

    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice button) : base(owner, button)
        {
        }

        public void triggerEvent()
        {
            // Every press raises the same fixed event name on the owner.
            owner.RaiseEvent("pressed");
        }
    }

    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        private readonly SOLNOTECApplianceDevice _appliance;

        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice appliance) : base(owner, appliance)
        {
            _appliance = appliance;
        }

        /// <summary>True when the appliance has the named alert; it is then raised on the owner.</summary>
        public bool alert(string name)
        {
            // The alert list is read at each call, so alerts added to the record later are
            // honored.
            if (!_appliance.alerts.Contains(name)) return false;

            owner.RaiseEvent(name);

            return true;
        }
    }

    public class CPLLCSDKDeviceHVAC : CPLLCSDKDevice
    {
        private readonly CPLLCHVACDevice _hvac;

        public CPLLCSDKDeviceHVAC(ICPLLCOwner owner, CPLLCHVACDevice hvac) : base(owner, hvac)
        {
            _hvac = hvac;
        }

        public override void updateUI()
        {
            // The base publishes online and isOn first, then the HVAC state is added on the same
            // owner.
            base.updateUI();

            owner.SetProperty("mode", _hvac.currentMode);
            owner.SetProperty("fanMode", _hvac.currentFanMode);
            owner.SetProperty("smartMode", _hvac.currentSmart);
            owner.SetProperty("heat", _hvac.heat.value);
            owner.SetProperty("cool", _hvac.cool.value);
            owner.SetProperty("auto", _hvac.auto.value);
            owner.SetProperty("scale", _hvac.isCentigrade ? "C" : "F");
            // Temperature and humidity are published only while their flags are true. Clearing a
            // flag leaves the last published value on the owner as it was.
            if (_hvac.hasCurrentTemp) owner.SetProperty("temperature", _hvac.currentTemp);
            if (_hvac.hasHumidity) owner.SetProperty("humidity", _hvac.humidity);
        }
    }

    /// <summary>A list of buttons in one report group, shown through the list that newList makes.</summary>
    public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
    {
        /// <summary>
        /// The list is built in the base constructor through a virtual call. An override of newList
        /// therefore runs before the subclass's own constructor body, so its fields are not yet
        /// set.
        /// </summary>
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device)
        {
            _list = newList(item, number);
        }

        /// <summary>
        /// The default builds a plain list with the given item, holding 10 buttons unless the
        /// constructor was given another number.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(iOwner(), item, number);
        }

        protected SOLNOTECBaseDevice listDevice() => record;

        protected ICPLLCOwner iOwner() => owner;

        protected CPLLCSDKSettings ownerSettings() => owner.Settings;
    }
}
