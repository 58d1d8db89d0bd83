/*
 * Builds setup items into Args.Definition and reads back the values the host applied. The add
 * methods append items and Definition steps; setValue then stores applied values on matching
 * items. The getters read them back, falling back to false or 0 when an item or value is missing.
 * errorsOn records which items show a named error, and errorItems reads that list back for the IO
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Builds the items of a platform's setup into Args, from which the host's configuration
    /// controller is made, and reads the values that the host applied to them.
    /// </summary>
    public class CPLLCSDKConfigService
    {
        /// <summary>
        /// Item ids shared by the platforms; getPollingSeconds and the native-power switch read
        /// through them.
        /// </summary>
        public const string pollingSeconds = "pollingSeconds";
        public const string nativePower = "nativePower";
        /// <summary>
        /// One item list per error name; errorsOn replaces any earlier list.
        /// </summary>
        private readonly Dictionary<string, string[]> errorItemsByError = new Dictionary<string, string[]>();

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public ConfigurationControllerArgs Args { get; } = new ConfigurationControllerArgs();
        /// <summary>
        /// Set from outside; this class does not read it.
        /// </summary>
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public void addStep(string id)
        {
            Args.Definition.Steps.Add(id);
        }

        /// <summary>The learn-more link shown with the setup.</summary>
        public void addLM(string url)
        {
            Args.Definition.LearnMoreUrl = url;
        }

        public void addString(string id, string label, string description, string defaultValue, bool required, bool hidden)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Description = description, Default = new DriverEntityValue(defaultValue), Required = required, Hidden = hidden });
        }

        public void addNumber(string id, string label, string description, long defaultValue, long min, long max, bool required, bool hidden)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Description = description, Default = new DriverEntityValue(defaultValue), Min = min, Max = max, Required = required, Hidden = hidden });
        }

        /// <summary>A null label gives "Polling Seconds".</summary>
        public void addPollingSeconds(long defaultValue, long min, long max, string description, string label)
        {
            // Never required and never hidden, so the host always shows it.
            addNumber(pollingSeconds, label ?? "Polling Seconds", description, defaultValue, min, max, false, false);
        }

        /// <summary>On, the units are paired as native power controllers; off, as relay lists.</summary>
        public void addNativePower()
        {
            // Defaults to true, so units pair as native power controllers until the item is
            // switched off.
            add(new ConfigurationItem() { Id = nativePower, Label = "Native Power", Description = "Pair the outlets as a native power controller", Default = new DriverEntityValue(true) });
        }

        private void add(ConfigurationItem item)
        {
            if (onConsole != null) { onConsole("CPLLCSDKConfigService : add : " + item.Id); }
            Args.Definition.Items.Add(item);
        }

        /// <summary>The items on which the given error is shown.</summary>
        public void errorsOn(string error, string[] itemIds)
        {
            errorItemsByError[error] = itemIds;
        }

        public string[] errorItems(string error)
        {
            string[] itemIds;
            // An error with no recorded items gives an empty array, so callers can loop without a
            // null check.
            return errorItemsByError.TryGetValue(error, out itemIds) ? itemIds : new string[0];
        }

        public ConfigurationItem getItem(string id)
        {
            // With duplicate ids, the first item added wins.
            return Args.Definition.Items.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>A value for an item that is not defined is dropped.</summary>
        public void setValue(string id, DriverEntityValue? value)
        {
            if (onConsole != null) { onConsole("CPLLCSDKConfigService : setValue : " + id); }
            ConfigurationItem item = getItem(id);
            // A null value clears the item's value.
            if (item != null) { item.Value = value; }
        }

        public string getString(string id)
        {
            // Null when the item is missing or has no value.
            return getItem(id)?.Value?.ToString();
        }

        public long getLong(string id)
        {
            try
            {
                // Converts the stored object: a long 45 or the string "45" both give 45, and a
                // missing item or value gives 0. Text that does not convert throws, which is
                // reported and turned into 0.
                return Convert.ToInt64(getItem(id)?.Value?.Value ?? 0L);
            }
            catch (Exception e) { if (onException != null) { onException("CPLLCSDKConfigService:getLong " + id, e); } }
            return 0;
        }

        public bool getBool(string id)
        {
            // Only a stored bool counts; the string "true" gives false.
            return getItem(id)?.Value?.Value as bool? ?? false;
        }

        public int getPollingSeconds()
        {
            return (int)getLong(pollingSeconds);
        }
    }
}
