/*
 * How a bank is controlled; FullControl is the only mode.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECPowerBankControlMode
    {
        FullControl
    }
}
