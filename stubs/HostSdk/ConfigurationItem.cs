// Stand-in for the host's SDK (Crestron.DeviceDrivers): one item that the host shows in a driver's setup.
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public DriverEntityValue? Default { get; set; }
        public DriverEntityValue? Value { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public long? Min { get; set; }
        public long? Max { get; set; }
    }
}
