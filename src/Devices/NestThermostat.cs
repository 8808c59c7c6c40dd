/*
 * Represents one thermostat as an HVAC device, reading modes, setpoints, availability and readings
 * from its own copy of the device JSON and sending user requests through the shared session.
 * Setpoints are kept in Celsius; express converts them to the display scale and intern converts
 * back. Setpoint changes go through update(string, JObject): it stores the new values at once,
 * keeps only the latest command and uploads it when the debounce timer fires. update(JObject, ...)
 * merges incoming state and records the confirmed setpoints, which revert restores. One lock
 * guards the pending command, the timer and the state refresh.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
	public class NestThermostat : CPLLCHVACDevice
	{
		public const string cEco = "MANUAL_ECO";
		public const string cNormal = "Normal";
		private readonly SOLNOTECGoogleNest nest;
		private readonly object _debounce = new object();
		/// <summary>
		/// Holds at most one waiting API command with its parameters, guarded by _debounce.
		/// </summary>
		private readonly Dictionary<string, JObject> _pending = new Dictionary<string, JObject>();
		private SOLNOTECTimer _debounceTimer = null;
		/// <summary>
		/// Setpoints as last taken from device state in update; revert restores these, and they
		/// stay NaN until an update carries setpoints.
		/// </summary>
		private double _runningHeat = double.NaN;
		private double _runningCool = double.NaN;
		private string _resource = string.Empty;
		private string _apiMode = "OFF";
		private string _ecoMode = "OFF";
		private double _heatC = double.NaN;
		private double _coolC = double.NaN;
		private string _hvacStatus = string.Empty;
		private string _fanTimer = "OFF";
		private bool _hasFanTimer = false;
		/// <summary>
		/// Full updates replace this JSON and partial updates merge into it; every reading is taken
		/// from it.
		/// </summary>
		private JObject deviceInfo = new JObject();

		internal NestThermostat(SOLNOTECGoogleNest session, String deviceID, JObject deviceInfo, String countryCode)
		{
			nest = session;

			setResource(deviceID);

			ID = SOLNOTECGoogleNest.idOf(deviceID);
			SerialNumber = ID;
			Manufacturer = "Google";
			Model = "Nest Thermostat";
			hasThermostat = true;
			hasSync = true;
			useSingleSetPoint = false;

			// We need a non-null baseline for all property accessors
			this.deviceInfo = deviceInfo ?? new JObject();

			// Any scale other than "CELSIUS", including a missing one, is treated as Fahrenheit.
			isCentigrade = (SOLNOTECGoogleNest.text(this.deviceInfo?["sdm.devices.traits.Settings"]?["temperatureScale"]) ?? string.Empty) == "CELSIUS";

			hasHumidity = this.deviceInfo?["sdm.devices.traits.Humidity"] != null;
			setHasFanTimer(this.deviceInfo?["sdm.devices.traits.Fan"] != null);

			Name = SOLNOTECGoogleNest.nameOf(this.deviceInfo, countryCode, "Thermostat") ?? "Thermostat";

			populateModes();
			populateSetPoints();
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
		public string apiMode 
		{ 
			get
			{
				return _apiMode;
			} 
		}
		internal void setApiMode(string value)
		{
			_apiMode = value;
		}
		public string ecoMode 
		{ 
			get
			{
				return _ecoMode;
			} 
		}
		internal void setEcoMode(string value)
		{
			_ecoMode = value;
		}
		public double heatCelsius 
		{ 
			get
			{
				return _heatC;
			} 
		}
		internal void setHeatCelsius(double value)
		{
			_heatC = value;
		}
		public double coolCelsius 
		{ 
			get
			{
				return _coolC;
			} 
		}
		internal void setCoolCelsius(double value)
		{
			_coolC = value;
		}
		public string hvacStatus 
		{ 
			get
			{
				return _hvacStatus;
			} 
		}
		internal void setHvacStatus(string value)
		{
			_hvacStatus = value;
		}
		public string fanTimer 
		{ 
			get
			{
				return _fanTimer;
			} 
		}
		internal void setFanTimer(string value)
		{
			_fanTimer = value;
		}
		public bool hasFanTimer 
		{ 
			get
			{
				return _hasFanTimer;
			} 
		}
		internal void setHasFanTimer(bool value)
		{
			_hasFanTimer = value;
		}
		public bool isEco 
		{
			get
			{
				return ecoMode == cEco;
			}
		}
		internal JObject info()
		{
			return deviceInfo;
		}
		private void info(JObject value)
		{
			deviceInfo = value;
		}
		public override string ToString()
		{
			return string.Format("{0}, apiMode={1}, ecoMode={2}, heatCelsius={3}, coolCelsius={4}, fan={5}, humidity={6}, hvacStatus={7}, isAvailable={8}", base.ToString(), apiMode, ecoMode, heatCelsius, coolCelsius, fanTimer, humidity, hvacStatus, isAvailable);
		}
		private void populateModes()
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » populateModes » invoked");

			JArray available = this.deviceInfo?["sdm.devices.traits.ThermostatMode"]?["availableModes"] as JArray;

			// Without an "availableModes" array all four modes are assumed, and OFF is added whatever the
			// list holds.
			List<string> modes = available != null ? available.Select(m => m.ToString()).ToList() : new List<string>() { "OFF", "HEAT", "COOL", "HEATCOOL" };

			this.modes.Add(controlOff, "OFF");

			if (modes.Contains("HEAT")) this.modes.Add(controlHeat, "HEAT");
			if (modes.Contains("COOL")) this.modes.Add(controlCool, "COOL");
			if (modes.Contains("HEATCOOL")) this.modes.Add(controlAuto, "HEATCOOL");

			if (hasFanTimer)
			{
				fanModes.Add(controlOff, "OFF");
				fanModes.Add(controlOn, "ON");
			}

			JArray smart = this.deviceInfo?["sdm.devices.traits.ThermostatEco"]?["availableModes"] as JArray;

			// Eco is offered only when the eco "availableModes" array contains cEco; otherwise smartModes
			// stays empty and update leaves currentSmart blank.
			if (smart != null)
			{
				if (smart.Any(v => v.ToString() == cEco))
				{
					smartModes.Add(controlNormal, "OFF");
					smartModes.Add(controlAlt, cEco);
				}
			}

		}
		private void populateSetPoints()
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » populateSetPoints » invoked");
			// The limits are fixed in Celsius and then converted. In Celsius this gives 10 to 32
			// in 0.5 steps; in Fahrenheit it gives 50 to 90 in 1-degree steps, with 32 °C = 89.6
			// rounded to 90.
			double step = isCentigrade ? 0.5 : 1.0d;
			double min = express(10.0);
			double max = express(32.0);

			heat.min = min;
			heat.max = max;
			heat.step = step;

			cool.min = min;
			cool.max = max;
			cool.step = step;

			auto.min = min;
			auto.max = max;
			auto.step = step;
		}
		/// <summary>
		/// Celsius rounds to the nearest half degree (21.3 → 21.5) and Fahrenheit to a whole degree
		/// (21.3 → 70.34 → 70). NaN becomes 0.
		/// </summary>
		internal double express(double celsius)
		{
			if (double.IsNaN(celsius))
			{
				return 0.0d;
			}

			return isCentigrade ? Math.Round(celsius * 2.0d, MidpointRounding.AwayFromZero) / 2.0d : Math.Round(celsius * 9.0d / 5.0d + 32.0d, MidpointRounding.AwayFromZero);
		}
		/// <summary>
		/// Returns Celsius with two decimals, for example 70 °F → 21.11.
		/// </summary>
		internal double intern(double temperature)
		{
			return Math.Round(isCentigrade ? temperature : (temperature - 32.0d) * 5.0d / 9.0d, 2);
		}
		private static double use(double a, double b)
		{
			return double.IsNaN(a) ? b : a;
		}
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » sendModeCommand » " + mode);

			// Null or unknown UI keys are ignored; a known key maps to its API mode string.
			if (!modes.TryGetValue(mode ?? string.Empty, out string command)) return;

			if (nest.WriteThermostat(this, "sdm.devices.commands.ThermostatMode.SetMode", new JObject()
			{
				{ "mode", command }
			}))
			{
				// Save new state, then pretend eco mode is turned off as well so temps turn into normal temps
				setApiMode(command);
				setEcoMode("OFF");
			}

		}
		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » sendFanCommand » " + command);

			if (!fanModes.TryGetValue(command ?? string.Empty, out string fan)) return;

			JObject def = new JObject()
			{
				{ "timerMode", fan }
			};

			// Only ON carries a duration, sent as "3600s"; OFF sends the timer mode alone.
			if (fan == "ON")
			{
				def["duration"] = String.Format("{0}s", 3600);
			}

			nest.WriteThermostat(this, "sdm.devices.commands.Fan.SetTimer", def);

			// Skip save of new state as the API call will produce a request
		}
		public override void sendSmartCommand(string command)
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » sendSmartCommand » " + command);

			if (!smartModes.TryGetValue(command ?? string.Empty, out string smart)) return;

			if (nest.WriteThermostat(this, "sdm.devices.commands.ThermostatEco.SetMode", new JObject()
			{
				{ "mode", smart }
			}))
			{
				// Save new state
				setEcoMode(smart);
			}
		}
		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke(String.Format("NestThermostat.setHeatTemp » {0} » temp={1}, apiMode={2}", Name, temp, apiMode));

			double celsius = intern(temp);

			// In Eco mode the request is refused and nothing is queued.
			if (!validateEco("heat")) return;

			switch (apiMode)
			{
				case "HEAT":
					update("sdm.devices.commands.ThermostatTemperatureSetpoint.SetHeat", new JObject() {
						{ "heatCelsius", celsius }
					});
					break;
				case "HEATCOOL":
					// Raises cool when needed so it stays at least 1.5 °C above the new heat
					// value. For example, heat 22 with cool 23 sends the range 22 to 23.5, and an
					// unknown cool also becomes 23.5.
					setBoundedRange(celsius, Math.Max(use(coolCelsius, celsius + 1.5d), (celsius + 1.5d)));
					break;
				default:
					nest.FailThermostat(this, "sdm.devices.commands.ThermostatTemperatureSetpoint.SetHeat");
					break;
			}

		}
		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke(String.Format("NestThermostat.setCoolTemp » {0} » temp={1}, apiMode={2}", Name, temp, apiMode));

			double celsius = intern(temp);

			if (!validateEco("cool")) return;

			switch (apiMode)
			{
				case "COOL":
					update("sdm.devices.commands.ThermostatTemperatureSetpoint.SetCool", new JObject() {
						{ "coolCelsius", celsius }
					});
					break;
				case "HEATCOOL":
					// Mirror of the heat case: heat is lowered to stay at least 1.5 °C below cool.
					// For example, cool 21 with heat 20 sends the range 19.5 to 21.
					setBoundedRange(Math.Min(use(heatCelsius, celsius - 1.5d), celsius - 1.5d), celsius);
					break;
				default:
					nest.FailThermostat(this, "sdm.devices.commands.ThermostatTemperatureSetpoint.SetCool");
					break;
			}

		}
		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke(String.Format("NestThermostat.setAutoTemp » {0} » temp={1}, apiMode={2}", Name, temp, apiMode));

			switch (apiMode)
			{
				case "COOL":
					setCoolTemp(temp);
					break;

				case "HEAT":
					setHeatTemp(temp);
					break;

				case "HEATCOOL":
					if (!validateEco("auto")) return;

					double celsius = intern(temp);
					// Keeps the current span, at least 1.5 °C, and recentres it on the request.
					// With heat 20 and cool 24 the tolerance is 2, so a request of 22 sends 20 to
					// 24. With both unknown, the fallbacks give a span of 3 and a tolerance of
					// 1.5.
					double tolerance = (Math.Max(use(coolCelsius, celsius + 1.5d) - use(heatCelsius, celsius - 1.5d), 1.5d)) / 2.0d ;
					setBoundedRange(celsius - tolerance, celsius + tolerance);
					break;

				default:
					nest.FailThermostat(this, "sdm.devices.commands.ThermostatTemperatureSetpoint.SetRange");
					break;
			}
		}
		public override void sync()
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » sync » invoked");
			nest.Poll();
		}
		private bool validateEco(String command)
		{
			onConsole?.Invoke(String.Format("NestThermostat.validateEco » {0} » command={1}, isEco={2}", Name, command, isEco));

			// We only allow set of temps in non eco mode since no stated API support or official attribution
			if (!isEco) return true;

			nest.FailThermostat(this, "Upload of new temperatures during Eco mode attempted [" + command + "], device must not be in Eco mode.");
			return false;
		}
		private void setBoundedRange(double low, double high)
		{
			onConsole?.Invoke(String.Format("NestThermostat.setBoundedRange » {0} » low={1}, high={2}", Name, low, high));

			update("sdm.devices.commands.ThermostatTemperatureSetpoint.SetRange", new JObject() { 
				{ "heatCelsius", Math.Round(low, 2) },
				{ "coolCelsius", Math.Round(high, 2) }
			});
		}
		private void update(string apiCommand, JObject deviceParams)
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » update » apiCommand=" + apiCommand + " » " + deviceParams.ToString(Formatting.None));
 
			lock (_debounce)
			{
				JToken maybeHeat = deviceParams["heatCelsius"];
				JToken maybeCool = deviceParams["coolCelsius"];

				// The stored setpoints change at once, so the UI follows the request before the
				// device confirms it.
				if (maybeHeat != null) setHeatCelsius((double)maybeHeat);
				if (maybeCool != null) setCoolCelsius((double)maybeCool);

				// Keep only the latest command
				_pending.Clear();
				// Clearing first lets a later command replace an earlier one even under another
				// API name; SetHeat followed by SetRange sends only SetRange.
				_pending[apiCommand] = deviceParams;

				// Replacing the timer restarts the wait, so only the last request in a burst is
				// uploaded.
				_debounceTimer?.Dispose();
				_debounceTimer = new SOLNOTECTimer(debounced, 1, false, false);
			}
		}
		private void debounced()
		{
			onConsole?.Invoke("NestThermostat » " + Name + " » debounced » invoked");

			try
			{
				List<KeyValuePair<String, JObject>> pending;
				lock (_debounce)
				{
					// Snapshots and empties the queue under the lock, then uploads outside it so a
					// slow upload does not hold up new requests.
					pending = _pending.ToList();
					_pending.Clear();
				}

				foreach (var entry in pending)
				{
					nest.WriteThermostat(this, entry.Key, entry.Value);
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("NestThermostat » " + Name + " » debounced » invoked", ex);
			}
		}
		internal void forcePending()
		{

			onConsole?.Invoke("NestThermostat » " + Name + " » forcePending » invoked");

			// Drops any queued command without sending it.
			lock (_debounce)
			{
				// Force no debounce when we send back post temp
				_debounceTimer?.Dispose();
				_debounceTimer = null;
				_pending.Clear();
			}

		}
		/// <summary>
		/// Reverse lookup that returns the UI key whose API value equals key. With no match it
		/// returns key itself, and with null it returns an empty string.
		/// </summary>
		private static string matching(Dictionary<string, string> from, string key)
		{
			if (key == null) return string.Empty;

			var found = from.FirstOrDefault(kv => kv.Value == key);

			return found.Key ?? key;
		}
		/// <summary>
		/// Unknown API modes pass through unchanged, and null becomes empty.
		/// </summary>
		internal static string UIMode(string apiMode)
		{
			switch (apiMode)
			{
				case "OFF":
					return controlOff;
				case "HEAT":
					return controlHeat;
				case "COOL":
					return controlCool;
				case "HEATCOOL":
					return controlAuto;
				default:
					return apiMode ?? string.Empty;
			}
		}
		internal bool update(JObject deviceInfo, String countryCode, bool isFull)
		{
			onConsole?.Invoke(String.Format("NestThermostat.update » {0} » isFull={1}", Name, isFull));

			if (deviceInfo == null) return false;

			String prev = this.ToString();

			lock (_debounce)
			{

				// Copy in the properties
				if (isFull)
				{
					info((JObject)deviceInfo.DeepClone());

				}
				else
				{
					// Merges one level deep. When the stored and incoming values of a key are both
					// objects, only the incoming children overwrite, so an incoming eco {mode}
					// keeps the stored eco heatCelsius. Any other value replaces the key whole.
					foreach (JProperty entry in deviceInfo.Properties())
					{
						var lhs = this.info()[entry.Name] as JObject;
						var rhs = entry.Value as JObject;

						if (lhs is null || rhs is null)
						{
							this.info()[entry.Name] = entry.Value.DeepClone();
							continue;
						}

						foreach (JProperty p in rhs.Properties())
						{
							lhs[p.Name] = p.Value.DeepClone();
						}
					}
				}

				Name = SOLNOTECGoogleNest.nameOf(info(), countryCode, "Thermostat") ?? Name;

				String unit = SOLNOTECGoogleNest.text(info()["sdm.devices.traits.Settings"]?["temperatureScale"]);

				// A change of scale rebuilds the limits and steps; a missing scale keeps the
				// current one.
				if (unit != null && (unit == "CELSIUS") != isCentigrade)
				{
					isCentigrade = unit == "CELSIUS";
					populateSetPoints();
				}

				String status = SOLNOTECGoogleNest.text(info()["sdm.devices.traits.Connectivity"]?["status"]);
				if (status != null)
				{
					isAvailable = (status == "ONLINE");
				}

				double? ambient = SOLNOTECJson.number(info()["sdm.devices.traits.Temperature"]?["ambientTemperatureCelsius"], false);
				hasCurrentTemp = ambient != null;
				if (hasCurrentTemp)
				{
					// Ambient temperature arrives in Celsius and is shown to one decimal, for
					// example 21.0 °C → 69.8 °F.
					currentTemp = Math.Round(isCentigrade ? (double)ambient : (double)ambient * 9.0d / 5.0d + 32.0d, 1);
				}

				double? ambientHumidity = SOLNOTECJson.number(info()["sdm.devices.traits.Humidity"]?["ambientHumidityPercent"], false);

				if (ambientHumidity != null)
				{
					humidity = Math.Round((double)ambientHumidity);
				}

				// Fields missing from the stored JSON keep their previous values.
				setApiMode(SOLNOTECGoogleNest.text(info()["sdm.devices.traits.ThermostatMode"]?["mode"]) ?? apiMode);
				setEcoMode(SOLNOTECGoogleNest.text(info()["sdm.devices.traits.ThermostatEco"]?["mode"]) ?? ecoMode);
				setHvacStatus(SOLNOTECGoogleNest.text(info()["sdm.devices.traits.ThermostatHvac"]?["status"]) ?? hvacStatus);
				setFanTimer(SOLNOTECGoogleNest.text(info()["sdm.devices.traits.Fan"]?["timerMode"]) ?? fanTimer);

				acMode = apiMode;
				isOn = apiMode != "OFF";
				currentMode = UIMode(apiMode);
				currentSmart = smartModes.Count == 0 ? string.Empty : matching(this.smartModes, ecoMode);
				currentFanMode = fanModes.Count == 0 ? string.Empty : matching(this.fanModes, this.fanTimer);

				// In Eco mode the setpoints come from the eco section instead of the setpoint
				// trait.
				var reading = isEco ? info()["sdm.devices.traits.ThermostatEco"] as JObject : info()["sdm.devices.traits.ThermostatTemperatureSetpoint"] as JObject;

				double? heat = SOLNOTECJson.number(reading?["heatCelsius"], false);
				double? cool = SOLNOTECJson.number(reading?["coolCelsius"], false);

				if (heat != null) setHeatCelsius((double)heat);
				if (cool != null) setCoolCelsius((double)cool);

				// Baseline that revert restores after a failed request; a setpoint the state does
				// not carry keeps its last confirmed value.
				_runningHeat = heat ?? _runningHeat;
				_runningCool = cool ?? _runningCool;

				updateValues();

			}

			return prev != this.ToString();

		}
		internal void revert()
		{
			onConsole?.Invoke(String.Format("NestThermostat.revert » {0} » heat={1}, cool={2}", Name, _runningHeat, _runningCool));

			// Response for outgoing request was a 400-nnn, the thermostat will not get an event to sync itself
			// we need to revert and resend the prior values

			lock (_debounce)
			{
				// We have pending requests to skip over, an event will probably occur again as well to clear this mess up
				if (_pending.Count > 0) return;

				setHeatCelsius(_runningHeat);
				setCoolCelsius(_runningCool);

				updateValues();
			}

		}
		internal void updateValues()
		{
			onConsole?.Invoke(String.Format("NestThermostat.updateValues » {0} » heat={1}, cool={2}, mode={3}", Name, heatCelsius, coolCelsius, apiMode));

			lock (_debounce)
			{

				// Unknown setpoints fall back to 20 and 24.5 °C before conversion.
				heat.value = express(use(heatCelsius, 20.0d));
				cool.value = express(use(coolCelsius, 24.5d));

				switch (apiMode)
				{
					case "COOL":
						auto.value = cool.value;
						break;
					case "HEATCOOL":
						// Shows the midpoint of the range. For example, 20 and 24.5 give 22.25,
						// which is 22.5 in Celsius and 72 in Fahrenheit.
						auto.value = express((use(heatCelsius, 20.0d) + use(coolCelsius, 24.5d)) / 2.0d);
						break;
					default:
						auto.value = heat.value;
						break;
				}

			}
		}
	}
}
