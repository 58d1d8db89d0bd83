using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>A device paired with the host, in the form the host shows it.</summary>
    public interface IPlatformExtension
    {
        /// <summary>Traces each refresh to the console.</summary>
        bool Debug { get; set; }

        /// <summary>Reads the device into the host's entity, and returns that entity.</summary>
        DriverEntity refresh();
    }
}
