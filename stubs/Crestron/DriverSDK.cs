// Stand-in for the Crestron host SDK: what the driver host hands a driver and how it applies
// configuration. It holds values, passes applied configuration to the driver and does no product logic.
using Crestron.DeviceDrivers.EntityModel.Data;
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }
    }

    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A value the host stores for a configuration item or entity property.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>An entity the host shows: it holds property values and records raised events.</summary>
    public abstract class DriverEntity
    {
        public IDictionary<string, DriverEntityValue?> Properties { get; } = new Dictionary<string, DriverEntityValue?>();

        public List<string> RaisedEvents { get; } = new List<string>();

        public void SetProperty(string name, object value)
        {
            lock (Properties) Properties[name] = value == null ? (DriverEntityValue?)null : new DriverEntityValue(value);
        }

        public void RaiseEvent(string name)
        {
            lock (RaisedEvents) RaisedEvents.Add(name);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Errors by configuration item id, as the driver returns them to the host.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>
    /// The host's side of a driver's setup: it hands each applied configuration to the driver and
    /// keeps what the driver saves, so it comes back with the next apply.
    /// </summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Activate, Edit, Deactivate }

        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DataDrivenConfigurationController(Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            _apply = apply;
        }

        public IDictionary<string, DriverEntityValue?> Values { get; } = new Dictionary<string, DriverEntityValue?>();

        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            lock (Values) foreach (var value in values) Values[value.Key] = value.Value;

            Dictionary<string, DriverEntityValue?> all;
            lock (Values) all = new Dictionary<string, DriverEntityValue?>(Values);

            return _apply(action, stepId, all);
        }

        public void SaveValue(string id, DriverEntityValue? value)
        {
            lock (Values) Values[id] = value;
        }
    }
}
