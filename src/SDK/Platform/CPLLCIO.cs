using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>A platform's traffic with the host: its paired devices, their changes and its setup.</summary>
    public class CPLLCIO
    {
        private readonly DriverEntity driverEntity;
        private readonly string platformName;

        public CPLLCIO(DriverEntity driverEntity, string platformName)
        {
            this.driverEntity = driverEntity;
            this.platformName = platformName;
        }

        /// <summary>Hands a device to the host, as a new pairing or as a change.</summary>
        public void send(DriverEntity device, DeviceUxCategory category, bool paired)
        {
            device.Category = category.ToString();
            device.Values["platform"] = new DriverEntityValue(platformName);
            if (paired) { driverEntity.AddDevice(device); }
            else { driverEntity.ChangeDevice(device); }
        }

        /// <summary>Gives each item without a value its default, so the host shows the values in force.</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem item in items)
            {
                if (item.Value == null) { item.Value = item.Default; }
            }
        }

        /// <summary>Puts the invalidLogin error on the items chosen for it with errorsOn.</summary>
        public static void invalidUsernamePassword(ConfigurationItemErrors errors, CPLLCSDKConfigService configService)
        {
            foreach (string id in configService.errorItems("invalidLogin"))
            {
                errors[id] = "invalidLogin";
            }
        }
    }
}
