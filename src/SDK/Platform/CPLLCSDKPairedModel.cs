/*
 * Turns a device into the host's entity each time refresh is called. The device is fetched anew
 * through getDevice, and its name, maker, model and availability are written. A device with a
 * power bank container also gets its sequence flags. It also gets, for each bank, values and
 * commands keyed by the bank's label number. The same entity instance is filled and returned every
 * time, so keys written earlier remain.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A device paired with the host by its capabilities. A power controller shows each bank
    /// under its label number, with the commands on, off, toggle and cycle.
    /// </summary>
    public class CPLLCSDKPairedModel : IPlatformExtension
    {
        private readonly ICPLLCOwner owner;
        /// <summary>
        /// Called with this extension at every refresh, so the owner can hand back a different
        /// device without making a new extension.
        /// </summary>
        private readonly Func<IPlatformExtension, SOLNOTECBaseDevice> getDevice;
        private readonly DriverEntity entity;

        /// <summary>getDevice gives the device to read at each refresh.</summary>
        public CPLLCSDKPairedModel(ICPLLCOwner owner, SOLNOTECBaseDevice device, DeviceUxCategory category, Func<IPlatformExtension, SOLNOTECBaseDevice> getDevice, bool debug)
        {
            this.owner = owner;
            this.getDevice = getDevice;
            Debug = debug;
            // The entity's id comes from the device given here, even if getDevice later returns
            // another.
            entity = new DriverEntity(device.ID) { Category = category.ToString() };
        }

        public bool Debug { get; set; }

        public DriverEntity refresh()
        {
            // Fetched first, as every value below is read from this device.
            SOLNOTECBaseDevice device = getDevice(this);
            if (Debug) { Console.WriteLine("{0} : CPLLCSDKPairedModel : refresh : {1}", owner.Name, device.ID); }
            entity.Values["name"] = new DriverEntityValue(device.Name);
            entity.Values["manufacturer"] = new DriverEntityValue(device.Manufacturer);
            entity.Values["model"] = new DriverEntityValue(device.Model);
            entity.Values["available"] = new DriverEntityValue(device.isAvailable);
            SOLNOTECPowerBankContainer container = device.Capabilities.powerBankContainer;
            // A device without a container gets only the four values above.
            if (container == null) { return entity; }
            entity.Values["hasPowerOnSequence"] = new DriverEntityValue(container.hasPowerOnSequence);
            entity.Values["hasSetPowerOnSequence"] = new DriverEntityValue(container.hasSetPowerOnSequence);
            foreach (SOLNOTECPowerBankDevice bank in container.banks)
            {
                SOLNOTECPowerBank power = bank.Capabilities.powerBank;
                // For example, label number 3 gives keys "3.name", "3.on" and "3.cycle". Two banks
                // with the same number write the same keys, and the later one in the list wins.
                string prefix = bank.Capabilities.deviceComponentLabel.number + ".";
                entity.Values[prefix + "name"] = new DriverEntityValue(bank.Capabilities.deviceComponentLabel.text);
                entity.Values[prefix + "available"] = new DriverEntityValue(bank.isAvailable);
                entity.Values[prefix + "on"] = new DriverEntityValue(power.isOn);
                // The counts are widened to long for the entity value.
                entity.Values[prefix + "loads"] = new DriverEntityValue((long)power.numberOfLoads);
                entity.Values[prefix + "controlMode"] = new DriverEntityValue(power.controlMode.ToString());
                entity.Values[prefix + "hasSetControlMode"] = new DriverEntityValue(power.hasSetControlMode);
                entity.Values[prefix + "cyclePowerDelay"] = new DriverEntityValue((long)power.cyclePowerDelay);
                // For example, min 0, max 60 and step 5 give "0-60/5".
                entity.Values[prefix + "cyclePowerDelayRange"] = new DriverEntityValue(string.Format("{0}-{1}/{2}", power.cyclePowerDelayRange.min, power.cyclePowerDelayRange.max, power.cyclePowerDelayRange.step));
                // The bank's own callbacks are stored, so a host command runs whatever the bank
                // holds at the time of this refresh.
                entity.Commands[prefix + "on"] = power.onOn;
                entity.Commands[prefix + "off"] = power.onOff;
                entity.Commands[prefix + "toggle"] = power.onToggle;
                entity.Commands[prefix + "cycle"] = power.onCyclePower;
            }
            return entity;
        }
    }
}
