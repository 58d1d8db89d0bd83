// Stand-in for the host's SDK (Crestron.DeviceDrivers): the steps and items of a driver's setup.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationDefinition
    {
        public List<string> Steps { get; } = new List<string>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
        public string LearnMoreUrl { get; set; }
    }
}
