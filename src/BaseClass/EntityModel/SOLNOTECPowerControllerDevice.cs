namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>A power controller: a container of power banks.</summary>
    public class SOLNOTECPowerControllerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPowerControllerDevice()
        {
            Capabilities.powerBankContainer = new SOLNOTECPowerBankContainer();
        }
    }
}
