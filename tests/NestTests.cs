// SOLNOTECGoogleNest with its thermostats and cameras against the cloud replacement.
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class NestTests
    {
        [Fact]
        public void Sign_in_redeems_a_pasted_one_time_code_to_tokens()
        {
            using var cloud = new Cloud();

            // Text with no code is refused; a whole pasted redirect address is accepted, the code
            // being taken from its query.
            Assert.False(cloud.Nest.signIn("not-a-code"));
            Assert.True(cloud.Nest.signIn("https://www.google.com?code=" + cloud.Server.IssueCode() + "&scope=x"));

            Assert.NotEqual(string.Empty, cloud.Nest.refreshToken);
            // onToken fires exactly once, with the refresh token now held.
            Assert.Equal(new[] { cloud.Nest.refreshToken }, cloud.Tokens);
        }

        [Fact]
        public void Link_reports_every_device_and_they_pair_as_the_platform_pairs_them()
        {
            using var cloud = new Cloud().Linked();
            using var platform = Cloud.NewPlatform();

            Assert.True(cloud.Nest.isLinked);
            // Sorted because the devices are reported in no fixed order.
            Assert.Equal(new[] { "camera-1", "doorbell-1", "thermostat-1", "thermostat-2" }, cloud.Added.Select(d => d.ID).OrderBy(id => id));

            var thermostat = cloud.Device<NestThermostat>("thermostat-1");
            var hvac = new CPLLCSDKPairedHVAC(platform, thermostat, false);
            hvac.Link();
            Assert.Equal(DeviceUxCategory.Thermostat, hvac.UxCategory);
            Assert.Equal("Heat", hvac.Entity.Properties["mode"]?.Value);
            Assert.Equal(20.5, hvac.Entity.Properties["heat"]?.Value);

            var camera = cloud.Device<NestCamera>("camera-1");
            var sensor = new CPLLCSDKPairedBinarySensor(platform, camera, false, "Recent Events", "Person", "Motion", "Sound", "Sound", camera.events, null, null);
            sensor.Link();
            Assert.Equal(DeviceUxCategory.Sensor, sensor.UxCategory);
            Assert.Equal(camera.Name, sensor.Entity.Properties["name"]?.Value);
            Assert.Equal("Recent Events", sensor.Entity.Properties["ui"]?.Value);
            Assert.Contains(NestCamera.evMotion, camera.events);
            // evMotion is one of the camera's events while a ring is not, so deviceEvent refuses
            // evRing and the entity raises nothing.
            Assert.False(sensor.deviceEvent(NestCamera.evRing));
            Assert.Empty(sensor.Entity.RaisedEvents);
        }

        [Fact]
        public void Thermostat_state_is_read_from_the_traits_in_the_scale_they_name()
        {
            using var cloud = new Cloud().Linked();

            var celsius = cloud.Device<NestThermostat>("thermostat-1");
            // Cloud values are mapped to the driver's words, except hvacStatus, which keeps the
            // raw "HEATING".
            Assert.Equal(("Heat", "Normal", "Off", "HEATING"), (celsius.currentMode, celsius.currentSmart, celsius.currentFanMode, celsius.hvacStatus));
            Assert.Equal((true, 41d, 19.8, 20.5, 20.5), (celsius.isCentigrade, celsius.humidity, celsius.currentTemp, celsius.heat.value, celsius.auto.value));
            Assert.True(celsius.isAvailable);

            var fahrenheit = cloud.Device<NestThermostat>("thermostat-2");
            // thermostat-2 reports no fan mode, read as the empty string.
            Assert.Equal(("Auto", string.Empty), (fahrenheit.currentMode, fahrenheit.currentFanMode));
            // This device works in Fahrenheit, so its readings, setpoints and the 50 to 90 range
            // in step 1 are all in that scale.
            Assert.Equal((false, 69.8, 66d, 75d, 71d), (fahrenheit.isCentigrade, fahrenheit.currentTemp, fahrenheit.heat.value, fahrenheit.cool.value, fahrenheit.auto.value));
            Assert.Equal((50d, 90d, 1d), (fahrenheit.heat.min, fahrenheit.heat.max, fahrenheit.heat.step));
        }

        [Fact]
        public void Thermostat_commands_change_the_device()
        {
            using var cloud = new Cloud().Linked();
            var t = cloud.Device<NestThermostat>("thermostat-1");
            // Reads what the server stored, so assertions check what reached the cloud and not
            // only the driver's own state.
            JToken Trait(string name, string key) => cloud.Server.Traits("thermostat-1")["sdm.devices.traits." + name][key];

            t.sendFanCommand("On");
            Assert.Equal("ON", (string)Trait("Fan", "timerMode"));
            Assert.Equal("On", t.currentFanMode);

            // heatCelsius takes the request at once, while heat.value changes only when the state
            // is read back, hence the wait.
            t.setHeatTemp(22);
            Assert.Equal(22, t.heatCelsius);
            Assert.True(Cloud.Until(() => t.heat.value == 22));
            Assert.Equal(22, (double)Trait("ThermostatTemperatureSetpoint", "heatCelsius"));

            t.sendModeCommand("Auto");
            Assert.Equal("HEATCOOL", (string)Trait("ThermostatMode", "mode"));
            Assert.Equal("Auto", t.currentMode);

            // The range keeps its span (22 to 24) around the request.
            t.setAutoTemp(21);
            // Trace: heat 22 and cool 24 span 2; a request of 21 is centred, giving 20 and 22.
            Assert.True(Cloud.Until(() => t.cool.value == 22));
            Assert.Equal(20, (double)Trait("ThermostatTemperatureSetpoint", "heatCelsius"));

            t.setCoolTemp(25);
            // A cool setpoint alone moves only cool; heat stays at 20.
            Assert.True(Cloud.Until(() => t.cool.value == 25));
            Assert.Equal(20, t.heat.value);

            t.sendSmartCommand("Eco");
            Assert.Equal("MANUAL_ECO", (string)Trait("ThermostatEco", "mode"));
            Assert.Equal("Eco", t.currentSmart);
        }

        [Fact]
        public void A_refused_setpoint_goes_back_and_none_is_sent_in_eco()
        {
            using var cloud = new Cloud().Linked();
            var errors = new List<string>();
            cloud.Nest.onError = e => { lock (errors) errors.Add(e); };
            var t = cloud.Device<NestThermostat>("thermostat-1");

            // The server refuses 35 with a 400: heatCelsius first shows the request, then returns
            // to 20.5, the value the device last confirmed, and the error passed to onError
            // carries the status.
            t.setHeatTemp(35);
            Assert.Equal(35, t.heatCelsius);
            Assert.True(Cloud.Until(() => t.heatCelsius == 20.5));
            Assert.Equal(20.5, t.heat.value);
            Assert.Contains(errors, e => e.Contains("400"));

            t.sendSmartCommand("Eco");
            // In Eco the request is not sent: heatCelsius reads 15.5 instead of 23, an error
            // naming Eco mode is reported and the server still holds 20.5.
            t.setHeatTemp(23);
            Assert.Equal(15.5, t.heatCelsius);
            Assert.Contains(errors, e => e.Contains("Eco mode"));
            Assert.Equal(20.5, (double)cloud.Server.Traits("thermostat-1")["sdm.devices.traits.ThermostatTemperatureSetpoint"]["heatCelsius"]);

            // Turned off while a request waits: the state read back has no setpoint, and the
            // refused request goes back to the last one the device confirmed.
            t.sendSmartCommand("Normal");
            // Off is sent without waiting for the setpoint request, which the server then refuses
            // with "Mode is OFF".
            t.setHeatTemp(22);
            t.sendModeCommand("Off");
            Assert.True(Cloud.Until(() => t.heatCelsius == 20.5));
            Assert.Contains(errors, e => e.Contains("Mode is OFF"));
        }

        [Fact]
        public void A_camera_event_is_pulled_acknowledged_shown_and_cleared_after_its_hold()
        {
            using var cloud = new Cloud(events: true);
            using var platform = Cloud.NewPlatform();
            var seen = new List<string>();
            var sensors = new Dictionary<string, CPLLCSDKPairedBinarySensor>();
            // Replaces the handler Cloud set, so Added stays empty in this test.
            cloud.Nest.onAdd = d =>
            {
                if (d is not NestCamera c) return;
                var sensor = new CPLLCSDKPairedBinarySensor(platform, c, false, "Recent Events", "Person", "Motion", "Sound", "Sound", c.events, null, null);
                sensor.Link();
                lock (sensors) sensors[c.ID] = sensor;
            };
            // As Platform.onUpdate and onEvent pass them on to the paired sensor.
            CPLLCSDKPairedBinarySensor Paired(string id) { lock (sensors) return sensors.GetValueOrDefault(id); }
            cloud.Nest.onUpdate = d => { var sensor = Paired(d.ID); sensor?.updateDevice(d); sensor?.Update(); };
            cloud.Nest.onEvent = (c, e) => { lock (seen) seen.Add(c.ID + " " + e); Paired(c.ID)?.deviceEvent(e); };
            // Events are queued before linking so the first pull finds all three; the third is
            // expected never to reach onEvent.
            cloud.Server.QueueEvent("camera-1", "motion");
            cloud.Server.QueueEvent("doorbell-1", "chime");
            cloud.Server.QueueEvent("camera-1", "person", 200);

            cloud.Linked();

            // Every message is handled before the batch is acknowledged; the stale one is left behind.
            Assert.True(Cloud.Until(() => cloud.Server.Queued == 0));
            // Raw names are mapped, motion to "Motion" and chime to "Doorbell Ring"; seen is
            // sorted because arrival order is not fixed.
            Assert.Equal(new[] { "camera-1 Motion", "doorbell-1 Doorbell Ring" }, seen.OrderBy(s => s));
            var camera = cloud.Device<NestCamera>("camera-1");
            // Motion turns the camera's sensor on, while the doorbell raises its ring event but
            // stays off.
            Assert.True(camera.isOn);
            Assert.Equal(new[] { "Motion" }, Paired("camera-1").Entity.RaisedEvents);
            Assert.Equal(true, Paired("camera-1").Entity.Properties["isOn"]?.Value);
            Assert.Equal(new[] { NestCamera.evRing }, Paired("doorbell-1").Entity.RaisedEvents);
            Assert.Equal(false, Paired("doorbell-1").Entity.Properties["isOn"]?.Value);
            // holdSeconds is 5, so waiting up to 8 seconds covers the hold before isOn falls back
            // to false.
            Assert.True(Cloud.Until(() => Equals(Paired("camera-1").Entity.Properties["isOn"]?.Value, false), 8));
            Assert.False(camera.isOn);
        }

        [Fact]
        public void A_refused_token_asks_for_sign_in_and_no_answer_does_not()
        {
            using var cloud = new Cloud().Linked();
            var thermostat = cloud.Device<NestThermostat>("thermostat-1");

            // With every token revoked, Retry fails as refused, asks once for sign-in and marks
            // the thermostat unavailable.
            cloud.Server.RevokeAll();
            Assert.False(cloud.Nest.Retry());
            Assert.True(cloud.Nest.isRefused);
            Assert.Equal(1, cloud.InvalidTokens);
            Assert.False(thermostat.isAvailable);
            // A second refusal does not ask again; the count stays 1.
            Assert.False(cloud.Nest.Retry());
            Assert.Equal(1, cloud.InvalidTokens);

            string token = cloud.Nest.refreshToken;
            // No answer at all fails the link without counting as refused or asking for sign-in.
            cloud.Server.Dispose();
            Assert.False(cloud.Nest.Link(token));
            Assert.False(cloud.Nest.isRefused);
            Assert.Equal(1, cloud.InvalidTokens);
        }
    }
}
