// Stand-in for the host's SDK (Crestron.DeviceDrivers): what the host sees of a driver and of each
// device that the driver pairs. The driver sets the values and commands, the host reads them and
// runs the commands, and listens to the two events.
using System;
using System.Collections.Concurrent;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverEntity
    {
        public DriverEntity(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string Category { get; set; } = string.Empty;
        public ConcurrentDictionary<string, DriverEntityValue?> Values { get; } = new ConcurrentDictionary<string, DriverEntityValue?>();
        public ConcurrentDictionary<string, Action> Commands { get; } = new ConcurrentDictionary<string, Action>();

        /// <summary>The host's listeners: a device paired under this entity, or a change to one.</summary>
        public event Action<DriverEntity> DevicePaired;
        public event Action<DriverEntity> DeviceChanged;

        public void AddDevice(DriverEntity device)
        {
            DevicePaired?.Invoke(device);
        }

        public void ChangeDevice(DriverEntity device)
        {
            DeviceChanged?.Invoke(device);
        }
    }
}
