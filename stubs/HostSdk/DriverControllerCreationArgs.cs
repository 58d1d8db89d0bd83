// Stand-in for the host's SDK (Crestron.DeviceDrivers): what the host hands a driver it creates.
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(DriverEntity entity)
        {
            Entity = entity;
        }

        /// <summary>The host's entity for this driver, where its devices are paired.</summary>
        public DriverEntity Entity { get; }
    }
}
