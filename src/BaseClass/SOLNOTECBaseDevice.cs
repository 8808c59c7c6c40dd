/*
 * The driver's device records: identity, availability and state that the paired classes show.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState { opened, closed }

    /// <summary>
    /// A new record is available, off and uninitialized. isAvailable starts true, so a device shows
    /// online until something sets it false.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// These delegates may be null, and each call goes through ?. so an unset one is skipped.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        /// <summary>
        /// The platform keys paired devices by this ID. Two records with the same ID end up with a
        /// single paired entry, the last one established.
        /// </summary>
        public string ID { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public bool isAvailable { get; set; } = true;
        public bool isOn { get; set; }
        public bool isInitialized { get; set; }
        public bool hasPolling { get; set; }
        /// <summary>
        /// The polling values are not checked against pollingMin and pollingMax here.
        /// </summary>
        public int pollingSeconds { get; set; }
        public int pollingMin { get; set; }
        public int pollingMax { get; set; }

        /// <summary>
        /// The base version only logs the record's name; polling work belongs in an override.
        /// </summary>
        public virtual void pollingUpdate()
        {
            onConsole?.Invoke($"{Name}.pollingUpdate");
        }

        public override string ToString()
        {
            // For example, a relay record with ID "7" and name "Porch" gives "SOLNOTECRelayDevice
            // 7 Porch".
            return $"{GetType().Name} {ID} {Name}";
        }
    }

    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isReadOnly { get; set; }

        /// <summary>
        /// A relay starts closed. setOn and setOff change only isOn, never this state.
        /// </summary>
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.closed;

        /// <summary>
        /// Only the local flag changes here. isReadOnly is not consulted, and any service call
        /// belongs in an override.
        /// </summary>
        public virtual void setOn()
        {
            isOn = true;
        }

        public virtual void setOff()
        {
            isOn = false;
        }
    }

    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        /// <summary>The level, 0 for off.</summary>
        public double I { get; set; }

        /// <summary>
        /// isDimmable is not checked by setI, so a level is taken whatever this flag says.
        /// </summary>
        public bool isDimmable { get; set; }

        public virtual void setOn()
        {
            isOn = true;
        }

        public virtual void setOff()
        {
            isOn = false;
        }

        public virtual void setI()
        {
            isOn = I > 0;
        }
    }

    /// <summary>
    /// Both button record types add nothing to the base. Their types select the matching device
    /// objects, whose constructors require them.
    /// </summary>
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        /// <summary>The alerts this appliance can raise.</summary>
        public List<string> alerts { get; } = new List<string>();
    }
}
