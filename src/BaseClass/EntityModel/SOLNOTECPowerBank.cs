using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>The state of a power bank and what the host's commands on it call.</summary>
    public class SOLNOTECPowerBank
    {
        public bool isOn;
        public int numberOfLoads;
        public SOLNOTECPowerBankControlMode controlMode;
        public bool hasSetControlMode;
        /// <summary>Seconds between off and on again in a power cycle.</summary>
        public int cyclePowerDelay;
        public SOLNOTECRange cyclePowerDelayRange;
        public Action onOn;
        public Action onOff;
        public Action onToggle;
        public Action onCyclePower;
    }
}
