// Stand-in for the host's SDK (Crestron.DeviceDrivers): the setup that the host shows and applies.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            GetConfigurationItems,
            SetUpOneStep
        }

        protected DataDrivenConfigurationController(ConfigurationControllerArgs args)
        {
            Definition = args.Definition;
        }

        public ConfigurationDefinition Definition { get; }

        /// <summary>The host's call: null when the values are taken, else the errors by item.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }
}
