/*
 * Shows one sensor to the host as a binary sensor. The type and label are fixed in the
 * constructor. Each refresh copies the sensor's name, availability and state into the same entity
 * and returns it, so callers always get the one instance.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>A sensor paired with the host as a binary sensor; label names its active state.</summary>
    public class CPLLCSDKPairedBinarySensor : IPlatformExtension
    {
        private readonly ICPLLCOwner owner;
        private readonly MiddleAtlanticSensor sensor;
        private readonly DriverEntity entity;

        public CPLLCSDKPairedBinarySensor(ICPLLCOwner owner, MiddleAtlanticSensor sensor, bool debug, string type, string label)
        {
            this.owner = owner;
            this.sensor = sensor;
            Debug = debug;
            // Made once and reused, so values set here stay across refreshes.
            entity = new DriverEntity(sensor.ID) { Category = UxCategory.ToString() };
            entity.Values["type"] = new DriverEntityValue(type);
            entity.Values["label"] = new DriverEntityValue(label);
        }

        public DeviceUxCategory UxCategory { get { return DeviceUxCategory.BinarySensor; } }

        public bool Debug { get; set; }

        public DriverEntity refresh()
        {
            // Written straight to the process console, not through the owner.
            if (Debug) { System.Console.WriteLine("{0} : CPLLCSDKPairedBinarySensor : refresh : {1}", owner.Name, sensor.ID); }
            entity.Values["name"] = new DriverEntityValue(sensor.Name);
            entity.Values["available"] = new DriverEntityValue(sensor.isAvailable);
            // Read from the sensor at each refresh; the entity holds no state of its own between
            // calls.
            entity.Values["state"] = new DriverEntityValue(sensor.isActive);
            return entity;
        }
    }
}
