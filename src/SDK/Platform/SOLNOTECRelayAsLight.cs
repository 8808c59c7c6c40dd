using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        #region Constructors
        private SOLNOTECRelayDevice _relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;

            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            isDimmable = false;
            isInitialized = true;

            onConsole = relay.onConsole;

            // sync runs last so the first state matches the relay. Nothing here watches the relay,
            // so later changes appear only when sync is called again.
            sync();
        }
        #endregion
        #region Variables

        public SOLNOTECRelayDevice Relay { get { return _relay; } private set { _relay = value; } }
        #endregion
        #region Methods
        public void sync()
        {
            onConsole?.Invoke($"{Relay.Name}.Sync - {Relay.isOn}");

            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn ? 1 : 0;
        }

        public override void setOn()
        {
            onConsole?.Invoke($"SetOn - {Name}");

            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke($"SetOff - {Name}");

            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke($"{Name}.SetI - {I}");

            // A positive level turns the relay on and zero or less turns it off: I = 1 gives on
            // and I = 0 gives off.
            if (I > 0) Relay.setOn(); else Relay.setOff();
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke($"PollingUpdate - {Name}");

            Relay.pollingUpdate();
        }
        #endregion
    }
}
