using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device as a platform hands it to the host. Capabilities holds what the device can do;
    /// each kind of device fills in its own part.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public Action<string> onConsole;
        public SOLNOTECDeviceCapabilities Capabilities { get; } = new SOLNOTECDeviceCapabilities();
    }
}
