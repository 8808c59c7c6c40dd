/*
 * Base of the paired devices: one host entity for one device record of the platform. It keeps the
 * entity's settings, routes its console and exceptions to the platform, and applies the host's
 * configuration of the device through applyPaired.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>How the host shows and prompts for a paired device.</summary>
    public class CPLLCSDKSettings
    {
        public bool isTesting, isDevice;
        public string ui, coverType, textOpen, textClose, textDefault, iconOpen, iconClose, defAuto;
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
    }

    public static class PlatformPairedItems
    {
        public const string itemBaseHmiGeneric = "Generic";
        public const string itemBaseHmiMicrowave = "Microwave";
        public const string itemBaseHmiOven = "Oven";
        public const string itemPairedMicrowave = "MicrowaveStatus";
        public const string itemPairedOven = "OvenStatus";
    }

    public class CPLLCSDKPlatformExtension : DriverEntity, ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;
        protected string _name = string.Empty;
        protected string _module = string.Empty;
        /// <summary>Run by Dispose, so a paired class can release what it holds.</summary>
        protected Action disposeWrapper;

        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            this.owner = owner;
            ID = id;
            onConsole = owner?.onConsole;
        }

        public CPLLCSDKPlatform owner { get; }

        public string ID { get; }

        public string Name => _name;

        public ICPLLCOwner Base { get; protected set; }

        public DriverEntity Entity { get; protected set; }

        public SOLNOTECBaseDevice Device { get; protected set; }

        public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();

        public DeviceUxCategory UxCategory { get; protected set; }

        public bool isTesting { get; protected set; }

        public void toConsole(string message) => onConsole?.Invoke(message);

        public void onException(string title, Exception e) => owner?.onException($"{_module} {title}", e);

        public virtual void Link() { }

        public virtual void Update() { }

        public virtual void updateDevice(SOLNOTECBaseDevice device) { }

        public virtual void onInitialize() { }

        public virtual void onUpdate() { }

        public virtual void Trigger(string user) { }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return new ConfigurationItemErrors();
        }

        /// <summary>Keeps the applied values on the entity, then runs applied.</summary>
        protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action applied)
        {
            onConsole?.Invoke($"applyPaired - {device?.Name} - {action} - {stepId}");

            foreach (var value in values) SetProperty(value.Key, value.Value?.Value);

            applied?.Invoke();

            return new ConfigurationItemErrors();
        }

        /// <summary>Shows the device object's state again; initialize also publishes its properties.</summary>
        protected void applyPage(CPLLCSDKDevice device, SOLNOTECBaseDevice record, bool initialize)
        {
            if (record != null) _name = record.Name;

            if (initialize) device?.updateUIInitialize(); else device?.updateUI();
        }

        protected void showDisplay()
        {
            SetProperty("display", Settings.ui);
        }

        public void Dispose()
        {
            disposeWrapper?.Invoke();
        }
    }
}
