// Stand-in for the host's SDK (Crestron.DeviceDrivers): what the host lends a driver to run with.
using System.IO;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        public DriverImplementationResources(TextWriter console)
        {
            Console = console;
        }

        /// <summary>The host's console, where a driver's trace goes.</summary>
        public TextWriter Console { get; }
    }
}
