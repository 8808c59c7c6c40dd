// The base library's own rules: debug switch, host version, relay as light, paired extensions,
// HTTP outcomes and polling back-off.
using Crestron.SimplSharp;
using NestCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        [Fact]
        public void Debug_switch_is_on_while_its_flag_file_exists()
        {
            // The switch is expected to look for its flag at Tests/enabled under the test output
            // folder, so the folder is created first and the file is removed in finally to leave
            // no flag behind for later runs.
            var flag = Path.Combine(AppContext.BaseDirectory, "Tests", "enabled");
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            // Only the file's presence matters to the test; it is written empty.
            File.WriteAllText(flag, string.Empty);
            try
            {
                using var debug = new SOLNOTECDebugSwitch(typeof(BaseTests).Assembly, "test", false);
                // Nullable so that a callback that never fires leaves null and fails Assert.True,
                // which a plain false could not tell apart from a callback reporting off.
                bool? changed = null;
                debug.onChanged = on => changed = on;

                // onChanged is set before Start, so the change Start reports on finding the file
                // reaches the lambda.
                debug.Start();

                Assert.True(debug.isOn);
                Assert.True(changed);
            }
            finally { File.Delete(flag); }
        }

        [Fact]
        public void Home_version_is_parsed_from_the_console_and_compared_major_then_minor()
        {
            // The fake console answers only "sh ver" and returns null for anything else; version()
            // is expected to give everything after "Software Version: " on its line, the bracketed
            // build date included.
            CrestronConsole.Processor = command => command == "sh ver" ? "Model: CP4\r\nSoftware Version: 2.12.0034 (Dec 1 2026)\r\n" : null;

            Assert.Equal("2.12.0034 (Dec 1 2026)", SOLNOTECHomeVersion.version());
            // Major is compared before minor: against 2.12, (2,12) is met exactly, (1,99) passes
            // because major 2 beats 1 whatever the minor, (2,13) fails on minor 12 below 13, and
            // (3,0) fails on major.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 12));
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 99));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 13));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
        }

        [Fact]
        public void Relay_as_light_follows_and_drives_its_relay()
        {
            // The relay starts on but unavailable, so the assertion below shows both states are
            // copied when the light is built.
            var relay = new SOLNOTECRelayDevice { ID = "r1", Name = "Porch", isOn = true, isAvailable = false };
            var light = new SOLNOTECRelayAsLight(relay);
            // An on relay reads as level 1.
            Assert.Equal((true, 1d, false), (light.isOn, light.I, light.isAvailable));

            light.setOff();
            Assert.False(relay.isOn);
            light.sync();
            Assert.Equal((false, 0d), (light.isOn, light.I));

            light.setOn();
            Assert.True(relay.isOn);
            // A relay has no partial level: level 0 switches it off and any level above zero, here
            // 0.5, switches it on.
            light.I = 0;
            light.setI();
            Assert.False(relay.isOn);
            light.I = 0.5;
            light.setI();
            Assert.True(relay.isOn);
        }

        [Fact]
        public void Appliance_alerts_button_triggers_and_interlocked_list_modes_reach_the_entity()
        {
            using var platform = Cloud.NewPlatform();
            var oven = new SOLNOTECApplianceDevice { ID = "oven-1", Name = "Oven" };
            oven.alerts.Add("Preheated");
            // Only alerts listed on the device can be raised: "Preheated" returns true, "Burnt"
            // returns false and leaves no event on the entity.
            var appliance = new CPLLCSDKPairedAppliance(platform, oven, PlatformPairedItems.itemBaseHmiOven);
            appliance.Link();

            Assert.True(appliance.alert("Preheated"));
            Assert.False(appliance.alert("Burnt"));
            Assert.Equal(new[] { "Preheated" }, appliance.Entity.RaisedEvents);

            var button = new CPLLCSDKPairedButton(platform, new SOLNOTECButtonDevice { ID = "b1", Name = "Bell" });
            button.Link();
            // A trigger shows on the entity as a single "pressed" event.
            button.Trigger("user");
            Assert.Equal(new[] { "pressed" }, button.Entity.RaisedEvents);

            // The interlocked list writes its mode into the button's entity under the property
            // name given last, "scene"; before any setMode, Current is the empty string.
            var list = new CPLLCSDKDeviceListInterlock(button, new SOLNOTECListButtonsDevice { ID = "l1", Name = "Scenes" }, "scene");
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Evening");
            Assert.Equal("Evening", list.Current);
            Assert.Equal("Evening", button.Entity.Properties["scene"]?.Value);
        }

        [Fact]
        public void Http_outcome_follows_the_answer()
        {
            using var server = new NestCloudServer();
            server.Start();
            using var http = new SOLNOTECHttp(false, true);
            http.Link(server.BaseUrl, 5, "http");
            const string devices = "sdmapi/v1/enterprises/project-1/devices";

            // form takes alternating names and values; the one-time code from the local server is
            // redeemed for a token and the call counts as Ok.
            string token = http.postString("oauth/oauth2/v4/token", SOLNOTECHttp.form("client_id", "c", "client_secret", "s", "code", server.IssueCode(), "grant_type", "authorization_code"), null, "application/x-www-form-urlencoded");
            Assert.Equal(HttpOutcome.Ok, http.Outcome);

            // Without a bearer token the server answers 401, which the client classes as Refused
            // and keeps in Status.
            http.getString(devices, null);
            Assert.Equal((HttpOutcome.Refused, 401), (http.Outcome, http.Status));

            http.AddBearerAuthentication((string)JObject.Parse(token)["access_token"]);
            Assert.Contains("thermostat-1", http.getString(devices, null));
            Assert.Equal(HttpOutcome.Ok, http.Outcome);

            // A 404 is classed Failed and a 500, caused here by the malformed JSON body "{", as
            // Later, so each status keeps its own outcome.
            http.getString(devices + "/nothing", null);
            Assert.Equal((HttpOutcome.Failed, 404), (http.Outcome, http.Status));

            http.postString(devices + "/thermostat-1:executeDevice", "{", null, "application/json");
            Assert.Equal((HttpOutcome.Later, 500), (http.Outcome, http.Status));

            // With the server gone no HTTP reply comes at all: Outcome is NoAnswer, Answered is
            // false and a non-empty reason is kept.
            server.Dispose();
            http.getString(devices, null);
            Assert.Equal((HttpOutcome.NoAnswer, false), (http.Outcome, http.Answered));
            Assert.NotEqual(string.Empty, http.NoAnswerReason);
        }

        [Fact]
        public void Polling_doubles_its_wait_on_failure_up_to_the_maximum_and_succeeding_resets_it()
        {
            // The list is locked because the test thread reads it in Until while the polling
            // callback adds to it.
            var times = new List<double>();
            var clock = Stopwatch.StartNew();
            // Caps the doubled wait at one second.
            using var polling = new SOLNOTECPolling { backoffMaximum = 1 };
            polling.onTimedout = () =>
            {
                lock (times) times.Add(clock.Elapsed.TotalSeconds);
                // Count is taken after adding, so the first three callbacks report failure and the
                // fourth and later report success.
                if (times.Count < 4) polling.Failed(); else polling.Succeeded();
            };

            // Trace from a 0.25 s base: after failure one the wait is 0.5 s, after failure two 1
            // s, after failure three 2 s capped to 1 s, and success resets it to 0.25 s, matching
            // the four gap ranges below.
            polling.Start(0.25);

            Assert.True(Cloud.Until(() => { lock (times) return times.Count >= 5; }));
            var gaps = times.Zip(times.Skip(1), (a, b) => b - a).ToList();
            Assert.InRange(gaps[0], 0.45, 0.85);
            Assert.InRange(gaps[1], 0.95, 1.4);
            Assert.InRange(gaps[2], 0.95, 1.4);
            Assert.InRange(gaps[3], 0.2, 0.6);
        }
    }
}
