namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>What a device can do. A part the device does not have stays null.</summary>
    public class SOLNOTECDeviceCapabilities
    {
        public SOLNOTECPowerBankContainer powerBankContainer;
        public SOLNOTECPowerBank powerBank;
        public SOLNOTECDeviceComponentLabel deviceComponentLabel;
    }
}
