// Stand-in for the host's SDK (Crestron.DeviceDrivers): a configuration controller whose work is done
// by the driver's delegates.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;
        private readonly Func<string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> validate;
        private readonly Action<string> applied;

        /// <summary>validate, when given, runs before apply; applied, when given, after it.</summary>
        public DelegateDataDrivenConfigurationController(ConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Func<string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> validate,
            Action<string> applied) : base(args)
        {
            this.apply = apply;
            this.validate = validate;
            this.applied = applied;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ConfigurationItemErrors errors = validate?.Invoke(stepId, values);
            if (errors != null && errors.Count > 0)
            {
                return errors;
            }
            errors = apply(action, stepId, values);
            applied?.Invoke(stepId);
            return errors;
        }
    }
}
