using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Base of a platform that the host loads: its setup, the devices it pairs with the host and
    /// their changes, and its debugging switch.
    /// </summary>
    public abstract class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
    {
        protected const string basicSetup = "basicSetup";
        protected const string springBoard = "springBoard";
        protected const string hostInformation = "hostInformation";
        protected const string controllerUserName = "controllerUserName";
        protected const string controllerAuto = "controllerAuto";
        protected const string outletTurnOn = "outletTurnOn";

        /// <summary>
        /// A paired device, the extension that shows it, and the category it was paired under.
        /// </summary>
        class PairedDevice
        {
            public IPlatformExtension Extension;
            public SOLNOTECBaseDevice Device;
            public DeviceUxCategory Category;
        }

        private readonly DriverEntity driverEntity;
        private readonly string platformName;
        private readonly System.IO.TextWriter console;
        private readonly CPLLCSDKConfigService configService = new CPLLCSDKConfigService();
        private readonly Dictionary<string, PairedDevice> pairedById = new Dictionary<string, PairedDevice>();
        /// <summary>IDs paired since the last onEnd. Guarded by pairedById.</summary>
        private readonly List<string> pending = new List<string>();
        private ConfigurationItemErrors errors = new ConfigurationItemErrors();
        private CPLLCIO io;
        private volatile bool debugging;

        public Action<string> onConsole;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string title, string idSuffix)
        {
            Name = title;
            platformName = title + idSuffix;
            driverEntity = args.Entity;
            console = resources.Console;
            driverEntity.Values["name"] = new DriverEntityValue(device.Name);
            driverEntity.Values["url"] = new DriverEntityValue(device.URL);
        }

        public string Name { get; }

        /// <summary>The setup that the host shows and applies.</summary>
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        public DriverEntity getDriverEntity() { return driverEntity; }
        public string getPlatformName() { return platformName; }
        public CPLLCSDKConfigService getConfigService() { return configService; }
        protected void setCPLLCIOInstance(CPLLCIO instance) { io = instance; }

        protected bool useNativePower { get { return configService.getBool(CPLLCSDKConfigService.nativePower); } }

        #region console
        protected void toConsole(string message)
        {
            console.WriteLine("{0:HH:mm:ss.fff} {1} : {2}", DateTime.Now, Name, message);
        }

        protected void onException(string where, Exception e)
        {
            console.WriteLine("{0:HH:mm:ss.fff} {1} : exception : {2}{3}", DateTime.Now, Name, where, e);
        }

        protected void onError(string message)
        {
            console.WriteLine("{0:HH:mm:ss.fff} {1} : error : {2}", DateTime.Now, Name, message);
        }

        protected void handleInvalidIP(string host)
        {
            onError(host + " : does not answer");
        }

        protected void handleInvalidLogin(string host)
        {
            onError(host + " : the username or password is refused");
        }

        public bool isDebugging() { return debugging; }

        /// <summary>The host's debugging switch.</summary>
        public void setDebugging(bool on)
        {
            debugging = on;
            handleDebug();
        }

        /// <summary>Sends the trace to the console while debugging, and stops it otherwise.</summary>
        protected virtual void handleDebug()
        {
            onConsole = debugging ? toConsole : null;
            configService.onConsole = onConsole;
            lock (pairedById)
            {
                foreach (PairedDevice paired in pairedById.Values) { paired.Extension.Debug = debugging; }
            }
        }
        #endregion

        #region configuration
        protected ConfigurationItemErrors errorConfigurationItems() { return errors; }

        /// <summary>Null when the step is taken, else its errors.</summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            foreach (KeyValuePair<string, string> error in errors) { onConsole?.Invoke("Configuration error on " + error.Key + " : " + error.Value); }
            return errors.Count == 0 ? null : errors;
        }

        /// <summary>
        /// Stores the values and checks every item: a required one must not be empty and a number
        /// must be in its range. Switching native power pairs every device again.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            errors = new ConfigurationItemErrors();
            bool nativePower = useNativePower;
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                configService.setValue(value.Key, value.Value);
            }
            foreach (ConfigurationItem item in configService.Args.Definition.Items)
            {
                if (item.Required && string.IsNullOrWhiteSpace(item.Value?.ToString()))
                {
                    errors[item.Id] = "required";
                }
                else if (item.Min != null && (configService.getLong(item.Id) < item.Min || configService.getLong(item.Id) > item.Max))
                {
                    errors[item.Id] = "outOfRange";
                }
            }
            if (nativePower != useNativePower) { pairAllAgain(); }
            return handleApplyConfigurationItemsReturn();
        }
        #endregion

        #region pairing
        /// <summary>True when the device is already paired.</summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (pairedById) { return pairedById.ContainsKey(device.ID); }
        }

        /// <summary>Pairs the device; the host gets it at the next onEnd.</summary>
        protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke("establishPairedDevice : " + device.ID + " as " + category);
            lock (pairedById)
            {
                extension.Debug = debugging;
                pairedById[device.ID] = new PairedDevice() { Extension = extension, Device = device, Category = category };
                pending.Add(device.ID);
            }
        }

        /// <summary>Hands the pairings made since the last call to the host.</summary>
        protected void onEnd()
        {
            lock (pairedById)
            {
                foreach (string id in pending.Distinct().Where(i => pairedById.ContainsKey(i)))
                {
                    PairedDevice paired = pairedById[id];
                    io?.send(paired.Extension.refresh(), paired.Category, true);
                }
                pending.Clear();
            }
        }

        /// <summary>Hands a change of a paired device to the host. Other devices are dropped.</summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            lock (pairedById)
            {
                PairedDevice paired;
                if (pairedById.TryGetValue(device.ID, out paired))
                {
                    io?.send(paired.Extension.refresh(), paired.Category, false);
                }
            }
        }

        private void pairAllAgain()
        {
            List<PairedDevice> all;
            lock (pairedById) { all = pairedById.Values.ToList(); }
            foreach (PairedDevice paired in all)
            {
                IPlatformExtension fresh = pairAgain(paired.Extension, paired.Device);
                if (fresh != null && fresh != paired.Extension)
                {
                    onPairedAgain(paired.Extension, fresh, paired.Device);
                }
            }
            onEnd();
        }

        /// <summary>The extension to show the device with now. The base keeps the old one.</summary>
        protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            return old;
        }

        /// <summary>Shows the device with the fresh extension from the next onEnd on.</summary>
        protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
            lock (pairedById)
            {
                PairedDevice paired = pairedById[device.ID];
                fresh.Debug = debugging;
                paired.Extension = fresh;
                pending.Add(device.ID);
            }
        }
        #endregion

        /// <summary>Nothing more is handed to the host.</summary>
        public virtual void Dispose()
        {
            lock (pairedById)
            {
                pairedById.Clear();
                pending.Clear();
            }
            io = null;
        }
    }
}
