// The Platform as the host drives it: options applied through the stand-in host's controller.
// Its real token host is unreachable here (see Setup), so a link or code redeem gets no answer.
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.GoogleNest.Platform;
using System.Collections.Generic;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// Added by Activate ahead of each test's own items.
        /// </summary>
        static readonly (string, object)[] Credentials =
        {
            (Platform.platformGoogleNestId, "project-1"), (Platform.platformGoogleNestClient, "client-1"), (Platform.platformGoogleNestSecret, "secret-1"),
        };

        /// <summary>
        /// Wraps each value as the host would and applies them through the controller; the result
        /// maps option ids to error texts.
        /// </summary>
        static ConfigurationItemErrors Apply(Platform platform, Action action, string step, params (string id, object value)[] items)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (var (id, value) in items) values[id] = new DriverEntityValue(value);
            return platform.ConfigurationController.ApplyConfiguration(action, step, values);
        }

        /// <summary>
        /// Credentials go first, and the dictionary keeps the last value per id, so a test's own
        /// item overrides a credential.
        /// </summary>
        static ConfigurationItemErrors Activate(Platform platform, params (string, object)[] items)
        {
            var all = new List<(string, object)>(Credentials);
            all.AddRange(items);
            return Apply(platform, Action.Activate, Platform.platformGoogleNestStep, all.ToArray());
        }

        /// <summary>
        /// Gives null both for an option never saved and for a saved null.
        /// </summary>
        static string Saved(Platform platform, string id) =>
            platform.ConfigurationController.Values.TryGetValue(id, out var value) ? value?.ToString() : null;

        [Fact]
        public void Activate_with_blank_credentials_marks_each_option_and_an_edit_on_another_step_does_nothing()
        {
            using var platform = Cloud.NewPlatform();

            // Nothing is given, so each credential is reported invalid: exactly three errors.
            var errors = Apply(platform, Action.Activate, Platform.platformGoogleNestStep);

            Assert.Equal("Google Nest Project Id Invalid", errors[Platform.platformGoogleNestId]);
            Assert.Equal("Google Nest Client Id Invalid", errors[Platform.platformGoogleNestClient]);
            Assert.Equal("Google Nest Client Secret Invalid", errors[Platform.platformGoogleNestSecret]);
            Assert.Equal(3, errors.Count);
            // An edit on another step is ignored, while one on this step checks the credentials as
            // Activate does.
            Assert.Empty(Apply(platform, Action.Edit, "Other"));
            Assert.Equal(3, Apply(platform, Action.Edit, Platform.platformGoogleNestStep).Count);
        }

        [Fact]
        public void Sign_in_address_carries_project_and_client_and_falls_back_to_the_default()
        {
            using var platform = Cloud.NewPlatform();

            Apply(platform, Action.Activate, Platform.platformGoogleNestStep);
            // With no project id, the default address is saved.
            Assert.Equal(SOLNOTECGoogleNest.defaultSignIn, Saved(platform, Platform.platformGoogleNestSignIn));

            var errors = Activate(platform, (Platform.platformGoogleNestId, "my project"));
            var address = Saved(platform, Platform.platformGoogleNestSignIn);

            // The project id is percent-encoded into the path, its space becoming %20, and the
            // client id goes in the query.
            Assert.StartsWith(SOLNOTECGoogleNest.cAuthHost + "view/my%20project?", address);
            Assert.Contains("&client_id=client-1&", address);
            Assert.Equal("Google Nest sign in required", errors[Platform.platformGoogleNestCode]);
        }

        [Fact]
        public void A_code_whose_token_host_does_not_answer_is_expired_and_not_kept()
        {
            using var platform = Cloud.NewPlatform();

            // The proxy set at module start leaves the token host unanswered, so the redeem is
            // reported as expired and storedSignIn is saved empty.
            var errors = Activate(platform, (Platform.platformGoogleNestCode, "https://www.google.com?code=4%2Fabc&scope=x"));

            Assert.Equal("Google Nest code expired", errors[Platform.platformGoogleNestCode]);
            Assert.Equal(string.Empty, Saved(platform, Platform.storedSignIn));
        }

        [Fact]
        public void A_saved_token_counts_only_for_the_client_id_it_was_saved_for()
        {
            using var platform = Cloud.NewPlatform();

            // A stored token is "clientId\ntoken"; client-2 does not match client-1, so it counts
            // as none.
            Assert.Equal("Google Nest sign in required", Activate(platform, (Platform.storedAccessToken, "client-2\ntoken"))[Platform.platformGoogleNestCode]);

            // The own client's token is linked with; no answer only schedules another try.
            Assert.Empty(Activate(platform, (Platform.storedAccessToken, "client-1\ntoken")));
            // Linking gets no answer, which reports no error but leaves the platform unlinked.
            Assert.False(platform.isLinked);
        }

        [Fact]
        public void Turning_polling_on_signs_off_once()
        {
            using var platform = Cloud.NewPlatform();
            var token = (Platform.storedAccessToken, (object)"client-1\ntoken");

            // A token saved before any state counts as signed in.
            Assert.Empty(Activate(platform, token, (Platform.platformPolling, true)));
            // Polling on with a token saved sets the state to request.
            Assert.Equal(Platform.storedStateRequest, Saved(platform, Platform.storedState));

            // Turning polling off moves the state to valid.
            Assert.Empty(Activate(platform, (Platform.platformPolling, false)));
            Assert.Equal(Platform.storedStateValid, Saved(platform, Platform.storedState));

            // Turning it on again from valid clears the token and asks for sign-in; the next
            // Activate keeps a token again with no error.
            var errors = Activate(platform, (Platform.platformPolling, true));

            Assert.Equal("Google Nest sign in required", errors[Platform.platformGoogleNestCode]);
            Assert.Equal(string.Empty, Saved(platform, Platform.storedAccessToken));
            Assert.Equal(Platform.storedStateRequest, Saved(platform, Platform.storedState));

            Assert.Empty(Activate(platform, token));
            Assert.Equal("client-1\ntoken", Saved(platform, Platform.storedAccessToken));
        }
    }
}
