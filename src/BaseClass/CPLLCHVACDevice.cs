/*
 * Base of the HVAC devices: the offered modes keyed by their UI names, the setpoints with their
 * ranges, the readings, and the commands that a device class overrides to reach its service.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A setpoint with its range. Min and max start at 0 and step starts at 1. Nothing here keeps
    /// value within min to max; that is left to whoever sets it.
    /// </summary>
    public class CPLLCSetPoint
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; } = 1;
        public double value { get; set; }
    }

    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// These are UI names, the keys used in the mode dictionaries. The alternate control is
        /// shown as "Eco".
        /// </summary>
        public const string controlOff = "Off";
        public const string controlOn = "On";
        public const string controlHeat = "Heat";
        public const string controlCool = "Cool";
        public const string controlAuto = "Auto";
        public const string controlNormal = "Normal";
        public const string controlAlt = "Eco";

        /// <summary>UI name to the service's value.</summary>
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        /// <summary>
        /// These dictionaries start empty, and nothing in this class fills them; a device class
        /// adds the entries it offers.
        /// </summary>
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The setpoints are get-only, so their fields are changed in place. CPLLCSDKDeviceHVAC
        /// publishes each one's value as "heat", "cool" and "auto".
        /// </summary>
        public CPLLCSetPoint heat { get; } = new CPLLCSetPoint();
        public CPLLCSetPoint cool { get; } = new CPLLCSetPoint();
        public CPLLCSetPoint auto { get; } = new CPLLCSetPoint();

        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool useSingleSetPoint { get; set; }
        /// <summary>
        /// CPLLCSDKDeviceHVAC shows this as the scale "C" when true and "F" when false.
        /// </summary>
        public bool isCentigrade { get; set; }
        /// <summary>
        /// The two has-flags decide whether humidity and currentTemp are published at all. A
        /// reading is ignored while its flag is false.
        /// </summary>
        public bool hasHumidity { get; set; }
        public bool hasCurrentTemp { get; set; }
        public double currentTemp { get; set; }
        public double humidity { get; set; }
        public string acMode { get; set; } = string.Empty;
        public string currentMode { get; set; } = string.Empty;
        public string currentFanMode { get; set; } = string.Empty;
        public string currentSmart { get; set; } = string.Empty;

        /// <summary>
        /// Every command here is an empty virtual method. On a plain CPLLCHVACDevice, calling one
        /// changes no state and sends nothing, so a device class must override each command it
        /// supports.
        /// </summary>
        public virtual void sendModeCommand(string mode) { }

        public virtual void sendFanCommand(string command) { }

        public virtual void sendSmartCommand(string command) { }

        public virtual void setHeatTemp(double temp) { }

        public virtual void setCoolTemp(double temp) { }

        public virtual void setAutoTemp(double temp) { }

        public virtual void sync() { }
    }
}
