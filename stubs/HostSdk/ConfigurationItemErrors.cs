// Stand-in for the host's SDK (Crestron.DeviceDrivers): the errors of a configuration step, by item id.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}
