/*
 * Turns a camera or doorbell JSON description into a read-only, unpolled relay device and keeps
 * its name and availability current. The constructor fixes identity, model and the supported event
 * kinds once. update(JObject, ...) refreshes name and availability and reports whether anything
 * shown changed. update(bool) mirrors an on/off signal onto the open/closed state.
 */
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
	public class NestCamera : SOLNOTECRelayDevice
	{
		public const string evMotion = "Motion";
		public const string evPerson = "Person";
		public const string evSound = "Sound";
		public const string evRing = "Doorbell Ring";
		private bool _isDoorbell = false;
		private string _resource = string.Empty;
		private List<string> _events = new List<string>();

		internal NestCamera(String deviceID, String deviceType, JObject deviceInfo, String countryCode)
		{
			setResource(deviceID);

			ID = SOLNOTECGoogleNest.idOf(deviceID);
			SerialNumber = ID;
			Manufacturer = "Google";
			isReadOnly = true;
			hasPolling = false;

			// A doorbell is recognised only by the presence of the DoorbellChime trait, whatever its
			// value. That choice decides the model, the default name and whether the ring event is
			// offered.
			setDoorbell(deviceInfo?["sdm.devices.traits.DoorbellChime"] != null);

			Model = isDoorbell ? "Nest Doorbell" : ((deviceType ?? String.Empty).EndsWith("_WESTINGHOUSE") ? "Nest Camera IQ" : "Dropcam Pro");

			Name = SOLNOTECGoogleNest.nameOf(deviceInfo, countryCode, defaultName()) ?? defaultName();

			state = SOLNOTECMoveState.opened;

			// Set the event flags supported by this camera
			if (deviceInfo?["sdm.devices.traits.CameraMotion"] != null) events.Add(evMotion);
			// Each event kind is offered when its key exists in the description; the key's value
			// is never read.
			if (deviceInfo?["sdm.devices.traits.CameraSound"] != null) events.Add(evSound);
			if (deviceInfo?["sdm.devices.traits.CameraPerson"] != null) events.Add(evPerson);
			if (isDoorbell) events.Add(evRing);

		}
		public string resource 
		{
			get 
			{
				return _resource;
			}
		}
		private void setResource(string value)
		{
			_resource = value;
		}
		public bool isDoorbell 
		{ 
			get
			{
				return _isDoorbell;
			} 
		}
		private void setDoorbell(bool value)
		{
			_isDoorbell = value;
		}
		public List<string> events 
		{
			get
			{
				return _events;
			}
		}
		private void setEvents(List<string> value)
		{
			_events = value;
		}
		private string defaultName()
		{
			return isDoorbell ? "Nest Doorbell" : "Nest Camera";
		}
		public override string ToString()
		{
			return string.Format("{0}, id={1}, name={2}, isOn={3}, isAvailable={4}, events=[{5}]", base.ToString(), ID, Name, isOn, isAvailable, string.Join(",", events.ToArray()));
		}
		internal bool update(JObject deviceInfo, String countryCode, bool isFull)
		{
			onConsole?.Invoke("NestCamera.update » " + Name + " » invoked");

			// Name is included in the snapshot, so a rename alone also counts as a change.
			String prev = ToString() + Name;

			Name = SOLNOTECGoogleNest.nameOf(deviceInfo, countryCode, defaultName()) ?? Name;

			String status = SOLNOTECGoogleNest.text(deviceInfo?["sdm.devices.traits.Connectivity"]?["status"]);
			// "ONLINE" means available and any other text means unavailable. With no status, a
			// full update assumes available and a partial update leaves the flag unchanged.
			if (status != null)
			{
				isAvailable = status == "ONLINE";
			}
			else if (isFull)
			{
				// Everything is always enabled and no news means good news
				isAvailable = true;
			}

			return prev != ToString() + Name;
		}
		internal void update(bool isOn)
		{
			onConsole?.Invoke(String.Format("NestCamera.update » {0} » isOn={1}", Name, isOn));

			this.isOn = isOn;
			state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
		}

	}

}
