// Stand-in for the host's SDK (Crestron.DeviceDrivers): what a configuration controller is built from.
namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationControllerArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }
}
