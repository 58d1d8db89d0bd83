/*
 * Holds a power controller's banks and its power-on sequence flags, which the paired model sends
 * to the host.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECPowerBankContainer
    {
        public bool hasPowerOnSequence;
        public bool hasSetPowerOnSequence;
        public List<SOLNOTECPowerBankDevice> banks = new List<SOLNOTECPowerBankDevice>();
    }
}
