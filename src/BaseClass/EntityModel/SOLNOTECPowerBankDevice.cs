namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>One power bank of a power controller, with its label.</summary>
    public class SOLNOTECPowerBankDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPowerBankDevice()
        {
            Capabilities.powerBank = new SOLNOTECPowerBank();
            Capabilities.deviceComponentLabel = new SOLNOTECDeviceComponentLabel();
        }
    }
}
