/*
 * The setup options a platform declares, by step, with their values as last applied. Saved
 * options are hidden values that the platform stores through the host, so they come back with the
 * next apply; live values are shown by the host in place of the applied value.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKOption
    {
        public string Id, Step, Kind, Label, Description, Link;
        public object Default, Value;
        public bool Required, ReadOnly, Changed;
        public double Min, Max;
    }

    public class CPLLCSDKPlatformOptions
    {
        public const string platformTempScale = "TempScale";
        private readonly CPLLCSDKPlatform _platform;
        private string _step = string.Empty;

        public CPLLCSDKPlatformOptions(CPLLCSDKPlatform platform)
        {
            _platform = platform;
        }

        public Dictionary<string, CPLLCSDKOption> items { get; } = new Dictionary<string, CPLLCSDKOption>();

        private CPLLCSDKOption add(string id, string kind, string label, string description, object value, bool required, bool readOnly, string step = null)
        {
            var option = new CPLLCSDKOption { Id = id, Step = step ?? _step, Kind = kind, Label = label, Description = description, Default = value, Value = value, Required = required, ReadOnly = readOnly };
            items[id] = option;

            return option;
        }

        public void addStep(string step) { _step = step; }

        public void addString(string id, string label, string description, string value, bool required, bool readOnly) => add(id, "string", label, description, value, required, readOnly);

        /// <summary>An address the user opens; link is where it leads back to.</summary>
        public void addURL(string id, string label, string description, string url, string link, bool readOnly) => add(id, "url", label, description, url, false, readOnly).Link = link;

        public void addBoolean(string id, string label, string description, bool value, bool required, bool readOnly) => add(id, "bool", label, description, value, required, readOnly);

        public void addSaved(string id, string value) => add(id, "saved", id, string.Empty, value, false, true);

        /// <summary>The polling interval in seconds (min to max) and whether failed polls back off.</summary>
        public void addPolling(int seconds, int min, int max, bool backoff, string intervalId, string backoffId, string step)
        {
            var interval = add(intervalId, "number", "Polling Interval", "Seconds between polls", seconds, false, false, step);
            interval.Min = min;
            interval.Max = max;
            add(backoffId, "bool", "Polling Back-off", "Poll less often while polls fail", backoff, false, false, step);
        }

        public void addTempScale(bool centigrade, string step) => add(platformTempScale, "scale", "Temperature Scale", "Scale of shown temperatures", centigrade ? "C" : "F", false, false, step);

        public string getString(string id) => items.TryGetValue(id, out var option) ? option.Value?.ToString() : null;

        public bool getBool(string id) => items.TryGetValue(id, out var option) && option.Value is bool b ? b : bool.TryParse(getString(id), out var parsed) && parsed;

        public string getSaved(string id, string otherwise) => getString(id) ?? otherwise;

        public void storeSaved(string id, string value, DataDrivenConfigurationController controller)
        {
            items[id].Value = value;
            controller.SaveValue(id, new DriverEntityValue(value));
        }

        public void setLive(string id, string value)
        {
            items[id].Value = value;
            _platform.ConfigurationController.SaveValue(id, new DriverEntityValue(value));
        }

        /// <summary>The interval option of the step (any step for null), kept within its range.</summary>
        public int getPollingSeconds(string step)
        {
            foreach (var option in items.Values)
            {
                if (option.Kind != "number" || (step != null && option.Step != step)) continue;

                double.TryParse(option.Value?.ToString(), out var seconds);

                return (int)Math.Max(option.Min, Math.Min(option.Max, seconds));
            }

            return 60;
        }
    }
}
