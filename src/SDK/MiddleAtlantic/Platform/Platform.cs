/*
 * Turns a configured list of network power units into paired devices on the host platform, with
 * one host entry per address. Applying configuration parses the list and checks the login against
 * the first unit. It then deactivates entries that are no longer listed, creates entries for new
 * addresses, and queues a background link for each active one. Each entry's controller calls back
 * into this class: the first outlet status builds either a native power controller or a relay
 * list, later updates patch that model, and sensors are paired one by one. A shared pairing lock
 * serializes all pairing, and each entry has its own link lock and its own timers for delayed
 * power cycling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.MiddleAtlantic.Platform
    {

    public class Platform : CPLLCSDKPlatform
        {

        #region Fields

        private const string PlatformTitle = "Middle Atlantic Platform";
        /// <summary>
        /// Static so it can be passed to the base constructor, which means every Platform instance
        /// shares this one device object.
        /// </summary>
        static SOLNOTECBaseDevice device = new SOLNOTECBaseDevice() { Name = PlatformTitle, URL = "https://www.middleatlantic.com/products/power/rack-power-distribution" };
        /// <summary>
        /// Replaced as a whole two-element array (username, password) on each accepted
        /// configuration, so a reader copies the reference once and always sees a matching pair. It
        /// stays null until the first configuration, which makes linkHostToPlatform return without
        /// linking.
        /// </summary>
        private volatile string[] credentials;
        /// <summary>
        /// Set at the start of Dispose and checked by linking and by the controller callbacks, so
        /// work that arrives late does nothing.
        /// </summary>
        private volatile bool isDisposed;
        /// <summary>
        /// Keyed by the trimmed host text before any colon. Entries are only deactivated, never
        /// removed, so an address that is listed again reuses its entry.
        /// </summary>
        private readonly Dictionary<string, HostEntry> hostsByAddress = new Dictionary<string, HostEntry>();
        /// <summary>
        /// Serializes creating and re-creating paired devices across all hosts, so two callbacks
        /// cannot pair the same unit twice.
        /// </summary>
        private readonly object pairingLock = new object();
        /// <summary>
        /// Used only to test the username and password against the first listed host while
        /// configuration is applied. It is never linked or polled.
        /// </summary>
        private readonly SOLNOTECMiddleAtlantic loginChecker = new SOLNOTECMiddleAtlantic();
        /// <summary>
        /// Both defaults match the defaults registered in setConfiguration. The values are
        /// overwritten each time a configuration is accepted.
        /// </summary>
        private volatile int pollingSeconds = 30;
        private volatile int lowRuntimeMinutes = 5;

        class HostEntry
            {

            /// <summary>
            /// Dictionary key for this entry, and the address passed to Link.
            /// </summary>
            public string Address;
            /// <summary>
            /// 0 means no port was given. linkHostToPlatform then uses 80 as the HTTP port.
            /// </summary>
            public volatile int Port;
            /// <summary>
            /// The address with dots and colons turned into underscores. It is the ID of the paired
            /// power device, and findHost matches on it.
            /// </summary>
            public string DeviceId;
            public SOLNOTECMiddleAtlantic Controller;
            public SOLNOTECBaseDevice RelayDevice;
            public SOLNOTECPowerControllerDevice PowerController;
            /// <summary>
            /// At most one of PairedRelays and PairedModel is set after generation, depending on
            /// the native power setting. handleOutletUpdates relies on this to choose its branch.
            /// </summary>
            public CPLLCSDKPairedListRelays PairedRelays;
            public CPLLCSDKPairedModel PairedModel;
            /// <summary>
            /// Set once outlet data has produced a paired device, so later status callbacks do not
            /// pair this unit again.
            /// </summary>
            public bool HasBeenSeen;
            /// <summary>
            /// The username:password:polling text of the last link. Clearing it forces the next
            /// link to run again.
            /// </summary>
            public volatile string LinkSignature;
            public volatile bool IsActive = true;
            /// <summary>
            /// Held while linking or deactivating, so a link queued on the thread pool cannot run
            /// against a controller that is being disposed.
            /// </summary>
            public readonly object LinkLock = new object();
            /// <summary>
            /// Holds at most one pending power-cycle timer per outlet, under the key "pwr_"
            /// followed by the outlet number.
            /// </summary>
            public readonly Dictionary<string, SOLNOTECTimer> Timers = new Dictionary<string, SOLNOTECTimer>();
        }
        #endregion

        #region Constructor and destructor

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, device, PlatformTitle, "-SDK-MA-Platform")
            {
            try
                {
                // Failures while registering configuration items are reported through onException
                // rather than thrown from the constructor.
                setConfiguration();
                }
            catch (Exception e)
                {
                onException("constructor : ", e);
                }
            }

        public override void Dispose()
            {
            onConsole?.Invoke("Disposing Platform Entity");

            // The flag is set before controllers and timers are disposed, so any callback arriving
            // during teardown returns early.
            isDisposed = true;
            foreach (HostEntry j in getHosts())
                {
                j.Controller.Dispose();
                lock (j.Timers)
                    {
                    foreach (SOLNOTECTimer t in j.Timers.Values)
                        {
                        t.Dispose();
                        }
                    j.Timers.Clear();
                    }
                }

            base.Dispose();
            }

        /// <summary>
        /// Returns a copy made under the lock, so callers can iterate while controller callbacks or
        /// configuration change the dictionary.
        /// </summary>
        List<HostEntry> getHosts()
            {
            lock (hostsByAddress)
                {
                return hostsByAddress.Values.ToList();
                }
            }

        /// <summary>
        /// Linear search by DeviceId, returning null when nothing matches. pairAgain and
        /// onPairedAgain use it because paired device IDs are DeviceIds.
        /// </summary>
        HostEntry findHost(string id)
            {
            lock (hostsByAddress)
                {
                return hostsByAddress.Values.FirstOrDefault(c => c.DeviceId == id);
                }
            }

        protected override void handleDebug()
            {
            onConsole?.Invoke("handleDebug :: Middle Atlantic platform :: ");
            base.handleDebug();

            try
                {
                // Inactive entries get the console too, since getHosts returns every entry.
                loginChecker.setConsole(onConsole);

                foreach (HostEntry j in getHosts())
                    {
                    j.Controller.setConsole(onConsole);
                    }
                }
            catch (Exception e)
                {
                onException("handleDebug :: Middle Atlantic platform :: ", e);
                }
            }
        #endregion

        private void setConfiguration()
            {
            onConsole?.Invoke("Setting Configuration For Middle Atlantic Platform ");
            setCPLLCIOInstance(new CPLLCIO(getDriverEntity(), getPlatformName()));

            // Registers the setup items in order. Their values are read back in
            // ApplyConfigurationItems under the same keys.
            if (isDebugging()) getConfigService().onConsole = toConsole;
            getConfigService().onException = onException;
            getConfigService().addStep(basicSetup);
            getConfigService().addLM(device.URL);
            getConfigService().addString(hostInformation, "Host Information", "Addresses of the power units, separated by commas", string.Empty, true, false);
            getConfigService().addString(controllerUserName, "Username", "Username used to sign in to the power units", "default", false, false);
            getConfigService().addString(controllerAuto, "Password", "Password used to sign in to the power units", "default", false, false);
            // A failed login check is shown on both the username and the password fields.
            getConfigService().errorsOn("invalidLogin", new[] { controllerUserName, controllerAuto });
            // The outletTurnOn key holds the low runtime minutes, with a range of 0 to 120 and a
            // default of 5.
            getConfigService().addNumber(outletTurnOn, "Low Runtime Minutes", "Minutes of battery runtime reported as low", 5, 0, 120, false, false);
            // Polling is limited to 30 through 3600 seconds, with a default of 30.
            getConfigService().addPollingSeconds(30, 30, 3600, "Seconds between status polls", null);
            getConfigService().addNativePower();
            CPLLCIO.fillIn(getConfigService().Args.Definition.Items);

            // Routes every configuration action to ApplyConfigurationItems below.
            ConfigurationController = new DelegateDataDrivenConfigurationController(getConfigService().Args, ApplyConfigurationItems, null, null);
            getConfigService().ConfigurationController = ConfigurationController;
            }

        /// <summary>
        /// Hosts are only applied when the whole configuration is requested, or when the basic
        /// setup step is applied, and the base found no errors. Every other case just returns the
        /// base result.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            {

            onConsole?.Invoke($"ApplyConfigurationItems for {PlatformTitle} with action: {action} and stepId {stepId}");


            try
                {
                    // The springboard step is answered with null, and nothing is applied for it.
                    if(stepId == springBoard)
                    {
                        return null;
                    }
                base.ApplyConfigurationItems(action, stepId, values);


                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.GetConfigurationItems ||
                     action == DataDrivenConfigurationController.ApplyConfigurationAction.SetUpOneStep && stepId == basicSetup) && errorConfigurationItems().Count == 0)
                    {
                    string username = getConfigService().getString(controllerUserName)?.Trim() ?? string.Empty;
                    // The password is not trimmed, unlike the username, so leading and trailing
                    // spaces stay part of it.
                    string password = getConfigService().getString(controllerAuto) ?? string.Empty;

                    List<KeyValuePair<string, int>> hosts = parseHosts(getConfigService().getString(hostInformation) ?? string.Empty);
                    if (hosts.Count > 0)
                        {
                        // Only the first parsed host is checked, with its parsed port, which may
                        // be 0.
                        bool? valid = loginChecker.checkLogin(hosts[0].Key, username, password, hosts[0].Value);
                        // Only an explicit false rejects the login. A unit that cannot be
                        // reached (null) does not.
                        if (valid == false)
                            {
                            CPLLCIO.invalidUsernamePassword(errorConfigurationItems(), getConfigService());
                            return handleApplyConfigurationItemsReturn();
                            }
                        }

                    // Read before any link is queued, so the new polling interval goes into each
                    // link signature.
                    pollingSeconds = getConfigService().getPollingSeconds();
                    lowRuntimeMinutes = (int)getConfigService().getLong(outletTurnOn);

                    // Credentials must be in place before the links below are queued, because
                    // linkHostToPlatform returns early while they are null.
                    credentials = new[] { username, password };
                    // Existing entries are reconciled first. addHost then skips every address
                    // already present, including ones just reactivated, so only new addresses get
                    // new entries.
                    handleNewHostInformation(hosts);
                    foreach (KeyValuePair<string, int> host in hosts)
                        {
                        addHost(host.Key, host.Value);
                        }
                    onEnd();

                    // A link whose signature did not change returns at once, so applying identical
                    // settings again does not relink a unit.
                    foreach (HostEntry j in getHosts().Where(c => c.IsActive))
                        {
                        j.Controller.lowRuntimeMinutes = lowRuntimeMinutes;
                        ThreadPool.QueueUserWorkItem(c => linkHostToPlatform(j));
                        }
                    }
                }
            catch (Exception e)
                {
                onException("ApplyConfigurationItems :: when aplying configuration items :: ", e);
                }


            return handleApplyConfigurationItemsReturn();
            }

        /// <summary>
        /// For each listed address the entry gets the new port and is reactivated, and its
        /// signature is cleared when the port changed or it had been inactive. Each entry no longer
        /// listed is deactivated once: its controller is disposed and its pending power-cycle
        /// timers are dropped.
        /// </summary>
        void handleNewHostInformation(List<KeyValuePair<string, int>> newHosts)
            {
            onConsole?.Invoke($"handingNewHostInformation for {PlatformTitle} with newHosts count of {newHosts.Count}");

            foreach (HostEntry j in getHosts())
                {
                if (newHosts.Any(h => h.Key == j.Address))
                    {
                    // If an address is listed twice, the first port wins. For "hostA:81,hostA:82"
                    // the port is 81.
                    int port = newHosts.First(h => h.Key == j.Address).Value;
                    bool modified = port != j.Port || !j.IsActive;

                    j.Port = port;
                    j.IsActive = true;

                    if (modified)
                        {
                        j.LinkSignature = null;
                        }
                    continue;
                    }

                if (j.IsActive)
                    {
                    // Deactivation runs under LinkLock, so a queued link that takes the lock
                    // afterwards sees IsActive false and returns.
                    lock (j.LinkLock)
                        {
                        j.IsActive = false;
                        j.LinkSignature = null;
                        j.Controller.Dispose();
                        }

                    lock (j.Timers)
                        {
                        foreach (SOLNOTECTimer t in j.Timers.Values)
                            {
                            t.Dispose();
                            }

                        j.Timers.Clear();
                        }
                    }
                }
            }

        /// <summary>
        /// Splits on commas, semicolons and spaces, then on colons. "hostA:8080; hostB" gives
        /// (hostA, 8080) and (hostB, 0). A port that is not numeric becomes 0, parts after a second
        /// colon are ignored, and an entry such as ":80" is skipped because its host is empty.
        /// </summary>
        static List<KeyValuePair<string, int>> parseHosts(string raw)
            {
            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();

            foreach (string entry in raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                string[] parts = entry.Trim().Split(new[] { ':' });

                string ip = parts[0].Trim();
                int port = 0;
                if (ip == string.Empty) continue;
                if ((parts.Length > 1) && !int.TryParse(parts[1], out port))
                    {
                    port = 0;
                    }

                result.Add(new KeyValuePair<string, int>(ip, port));
                }

            return result;
            }

        /// <summary>
        /// Builds an entry and wires its controller callbacks, but does not link it; linking is
        /// queued afterwards by ApplyConfigurationItems. An address that is already present returns
        /// at once.
        /// </summary>
        void addHost(string newHost, int newPort)
            {
            onConsole?.Invoke($"addHost ({newHost},{newPort}) for {PlatformTitle} :: ");

            try
                {
                lock (hostsByAddress)
                    {
                    if (hostsByAddress.ContainsKey(newHost))
                        {
                        return;
                        }
                    }

                HostEntry j = new HostEntry() { Address = newHost };
                j.Port = newPort;
                // For example "unit.local" becomes "unit_local".
                j.DeviceId = newHost.Replace('.', '_').Replace(':', '_');
                j.Controller = new SOLNOTECMiddleAtlantic();

                j.Controller.onException = onException;
                j.Controller.onError = onError;
                j.Controller.onInvalidIP = () => handleInvalidIP(newHost);
                j.Controller.onInvalidLogin = () => handleInvalidLogin(newHost);
                // Added devices go to handlePortAdded, changed devices go to handleOutletUpdates,
                // and status reports go to handleOutletsInformation, where the first one with
                // outlets creates the paired device.
                j.Controller.onAdd = d => handlePortAdded(j, d);
                j.Controller.onUpdate = d => handleOutletUpdates(j, d);
                j.Controller.onStatus = s => handleOutletsInformation(j);
                j.Controller.setConsole(onConsole);

                lock (hostsByAddress)
                    {
                    hostsByAddress[newHost] = j;
                    }
                }
            catch (Exception e)
                {
                onException("Error while adding new host to Platform : ", e);
                }
            }

        /// <summary>
        /// Runs on a thread pool thread. It links a unit only when the platform is live,
        /// credentials exist, the entry is active, and the credentials or polling differ from the
        /// last link.
        /// </summary>
        void linkHostToPlatform(HostEntry j)
            {
            onConsole?.Invoke("linkHostToPlatform ::" + j.Address);

            try
                {
                lock (j.LinkLock)
                    {
                    string[] userPass = credentials;
                    if (isDisposed || userPass == null || !j.IsActive)
                        {
                        return;
                        }

                    string signature = $"{userPass[0]}:{userPass[1]}:{pollingSeconds}";
                    if (signature == j.LinkSignature)
                        {
                        return;
                        }
                    // The signature is recorded before Link runs, so a second queued link with the
                    // same settings returns above.
                    j.LinkSignature = signature;

                    j.Controller.pollingSeconds = pollingSeconds;
                    // The controller gets 80 as its HTTP port when none was given, while Link
                    // still receives the parsed value.
                    j.Controller.HttpPort = j.Port > 0 ? j.Port : 80;
                    j.Controller.Link(j.Address, userPass[0], userPass[1], j.Port);
                    // Dispose may have run while Link was in progress, and the controller it
                    // linked is then disposed here.
                    if (isDisposed) j.Controller.Dispose();
                    j.Controller.setConsole(onConsole);
                    }
                }
            catch (Exception e)
                {
                onException("Error during linkHostToPlatform :: ", e);
                }
            }

        /// <summary>
        /// Anything that is not a sensor is handled as an outlet update. A sensor that is already
        /// paired only sends an update; otherwise it is paired as a binary sensor.
        /// </summary>
        void handlePortAdded(HostEntry j, SOLNOTECBaseDevice d)
            {
            onConsole?.Invoke($"handlePortAdded from ({j.Address}) with valid baseDevice (ID: {d?.ID}) :: ");

            try
                {
                if (!(d is MiddleAtlanticSensor sensor))
                    {
                    handleOutletUpdates(j, d);
                    return;
                    }

                lock (pairingLock)
                    {
                    if (isDisposed)
                        {
                        return;
                        }

                    if (filterPairedDevice(sensor))
                        {
                        onUpdate(sensor);
                        return;
                        }

                    // Identity comparison: only the controller's own OnBattery object gets the
                    // on-battery label, and every other sensor gets the generic one.
                    CPLLCSDKPairedBinarySensor pbs =
                    ReferenceEquals(sensor, j.Controller.OnBattery) ?
                        new CPLLCSDKPairedBinarySensor(this, sensor, isDebugging(), "OnBattery", "On Battery") :
                        new CPLLCSDKPairedBinarySensor(this, sensor, isDebugging(), "Sensor", "Sensor Active");

                    establishPairedDevice(pbs, sensor, pbs.UxCategory);
                    onEnd();
                    }
                }
            catch (Exception e)
                {
                onException("Error during handlePortAdded::PowerInformation :: ", e);
                }
            }

        void handleOutletsInformation(HostEntry j)
            {
            onConsole?.Invoke($"handleOutletsInformation for {PlatformTitle} from ({j.Address}) :: hasBeenSeen: {j.HasBeenSeen}; isNull: {j.Controller.Outlets.Count}");
            // A quick check outside the lock skips the usual case. HasBeenSeen is checked again
            // under pairingLock, because two status callbacks can pass this line together.
            if (j.HasBeenSeen || !j.Controller.hasOutlets || j.Controller.Outlets.Count == 0)
                {
                return;
                }

            try
                {
                lock (pairingLock)
                    {
                    if (isDisposed || j.HasBeenSeen)
                        {
                        return;
                        }

                    IPlatformExtension powInfo = generatePowerInformationFromOutlets(j);
                    if (powInfo == null)
                        {
                        return;
                        }

                    // Picks the device that generatePowerInformationFromOutlets just stored,
                    // matching the kind of extension it returned.
                    SOLNOTECBaseDevice device = powInfo is CPLLCSDKPairedModel ? j.PowerController : j.RelayDevice;

                    if (!filterPairedDevice(device))
                        {
                        establishPairedDevice(powInfo, device, Definitions.DeviceUxCategory.PowerController);
                        onEnd();
                        }

                    // Also set when the device was already paired, so later status reports never
                    // rebuild it.
                    j.HasBeenSeen = true;
                    }
                }
            catch (Exception e)
                {
                onException("Error during handleOutletsInformation :: ", e);
                }
            }

        /// <summary>
        /// Builds the paired extension from the outlets sorted by number and records it on the
        /// entry, clearing the other kind. When native power is on, the result is a power
        /// controller model. Otherwise it is a relay list with eight slots, filled from outlets 1
        /// to 8.
        /// </summary>
        IPlatformExtension generatePowerInformationFromOutlets(HostEntry j)
            {
            onConsole?.Invoke($"generatePowerInformationFromOutlets for {PlatformTitle} from ({j.Address}) :: useNativePower: {useNativePower}");

            List<MiddleAtlanticOutlet> outlets =
                j.Controller.Outlets.Values.OrderBy(o => o.Number).ToList();

            // The device name is the controller's string form.
            string newName = $"{j.Controller}";

            if (useNativePower)
                {
                SOLNOTECPowerControllerDevice device = generatePowerControllerFromOutlets(j, newName, outlets);
                CPLLCSDKPairedModel pow = new CPLLCSDKPairedModel(this, device, Definitions.DeviceUxCategory.PowerController, extension => device, isDebugging());
                j.PowerController = device;
                j.PairedModel = pow;
                j.PairedRelays = null;
                return pow;
                }
            else
                {
                SOLNOTECBaseDevice device = new SOLNOTECBaseDevice()
                    {
                    ID = j.DeviceId,
                    Name = newName,
                    Manufacturer = "Middle Atlantic",
                    Model = j.Controller.Model,
                    isAvailable = j.Controller.isOnline
                    };

                CPLLCSDKPairedListRelays pow = new CPLLCSDKPairedListRelays(this, device,"MiddleAtlantic",8, isDebugging(), null, true);

                foreach (MiddleAtlanticOutlet o in outlets)
                    {
                    setOutletValue(pow, o);
                    }

                j.RelayDevice = device;
                j.PairedRelays = pow;
                j.PairedModel = null;
                return pow;
                }
            }

        /// <summary>
        /// Creates one power bank per outlet with on, off, toggle and cycle actions. Power-on
        /// sequencing is turned off for the whole container.
        /// </summary>
        SOLNOTECPowerControllerDevice generatePowerControllerFromOutlets(HostEntry j, string name, List<MiddleAtlanticOutlet> outlets)
            {
            onConsole?.Invoke($"generatePowerControllerFromOutlets for {PlatformTitle} from ({j.Address}) with {outlets.Count} outlets :: ");

            SOLNOTECPowerControllerDevice result = new SOLNOTECPowerControllerDevice()
                {
                ID = j.DeviceId,
                Name = name,
                Manufacturer = "Middle Atlantic",
                Model = j.Controller.Model,
                isAvailable = j.Controller.isOnline
                };

            SOLNOTECPowerBankContainer powerBanks = result.Capabilities.powerBankContainer;
            powerBanks.hasPowerOnSequence = false;
            powerBanks.hasSetPowerOnSequence = false;

            foreach (MiddleAtlanticOutlet o in outlets)
                {
                // Copied into a local so each bank's actions stay bound to their own outlet
                // number.
                int outlet = o.Number;

                SOLNOTECPowerBankDevice bank = new SOLNOTECPowerBankDevice()
                    {
                    ID = o.ID,
                    Name = o.Name,
                    Manufacturer = "Middle Atlantic",
                    Model = j.Controller.Model,
                    isAvailable = o.isAvailable,
                    };

                SOLNOTECPowerBank bnkFunc = bank.Capabilities.powerBank;
                bnkFunc.isOn = o.isOn;
                bnkFunc.numberOfLoads = 1;

                bnkFunc.controlMode = SOLNOTECPowerBankControlMode.FullControl;
                bnkFunc.hasSetControlMode = false;

                // The cycle delay starts at 5 and can be set from 1 to 300 in steps of 1.
                // cyclePowerOnOutlet reads it when a cycle starts.
                bnkFunc.cyclePowerDelay = 5;
                bnkFunc.cyclePowerDelayRange = new SOLNOTECRange()
                    {
                    min = 1,
                    max = 300,
                    step = 1
                    };

                bnkFunc.onOn = () => turnOutletOnOrOff(j, outlet, true);
                bnkFunc.onOff = () => turnOutletOnOrOff(j, outlet, false);
                // The toggle reads the cached outlet state when it is invoked. An outlet that is
                // not known counts as off, so it is switched on.
                bnkFunc.onToggle = () => turnOutletOnOrOff(j, outlet, !isOutletOn(j, outlet));
                bnkFunc.onCyclePower = () => cyclePowerOnOutlet(j, outlet, bnkFunc);

                SOLNOTECDeviceComponentLabel lab = bank.Capabilities.deviceComponentLabel;
                lab.number = outlet;
                lab.text = o.Name;

                powerBanks.banks.Add(bank);
                }

            return result;
            }

        /// <summary>
        /// Any pending power-cycle timer is cancelled first, so its later switch-on cannot override
        /// this explicit command. The request itself runs on the thread pool, so the caller is not
        /// blocked.
        /// </summary>
        void turnOutletOnOrOff(HostEntry j, int outlet, bool on)
            {
            onConsole?.Invoke($"turnOutletOnOrOff for {PlatformTitle} from ({j.Address}) for {outlet} to {on} :: ");

            clearOutlet(j, outlet);
            ThreadPool.QueueUserWorkItem(c => j.Controller.setOutlet(outlet, on));
            }

        static bool isOutletOn(HostEntry j, int outlet)
            {
            // Returns false when the outlet number is not in the controller's outlet map.
            return j.Controller.Outlets.TryGetValue(outlet, out MiddleAtlanticOutlet o) && o.isOn;
            }

        /// <summary>
        /// Replaces any cycle already pending on this outlet, so only the latest one switches it
        /// back on. The delay is at least 1: a delay of 0 becomes 1. The timer is stored before the
        /// off command is queued.
        /// </summary>
        void cyclePowerOnOutlet(HostEntry j, int outlet, SOLNOTECPowerBank bank)
            {
            onConsole?.Invoke($"cyclePowerOnOutlet for {PlatformTitle} from ({j.Address}) for {outlet} with TimerTime: {bank.cyclePowerDelay}");

            lock (j.Timers)
                {
                if (j.Timers.TryGetValue($"pwr_{outlet}", out SOLNOTECTimer t))
                    {
                    t.Dispose();
                    }

                j.Timers[$"pwr_{outlet}"] =
                    new SOLNOTECTimer(() => endCyclePowerOnOutlet(j, outlet), Math.Max(1, bank.cyclePowerDelay), false, false)
                        {
                        onException = onException
                        };
                }
            ThreadPool.QueueUserWorkItem(c => j.Controller.setOutlet(outlet, false));
            }

        /// <summary>
        /// Runs from the cycle timer. It removes the timer's own entry, then switches the outlet on
        /// synchronously on the timer's thread.
        /// </summary>
        void endCyclePowerOnOutlet(HostEntry j, int outlet)
            {
            onConsole?.Invoke($"endCyclePowerOnOutlet for {PlatformTitle} from ({j.Address}) for {outlet} :: ");

            clearOutlet(j, outlet);
            j.Controller.setOutlet(outlet, true);
            }

        /// <summary>
        /// Disposes and removes the outlet's pending cycle timer. It does nothing when there is
        /// none.
        /// </summary>
        void clearOutlet(HostEntry j, int outlet)
            {
            onConsole?.Invoke($"clearOutlet for {PlatformTitle} from ({j.Address}) for {outlet} :: ");

            lock (j.Timers)
                {
                if (j.Timers.TryGetValue($"pwr_{outlet}", out SOLNOTECTimer t))
                    {
                    t.Dispose();
                    }

                j.Timers.Remove($"pwr_{outlet}");
                }
            }

        /// <summary>
        /// Non-outlet devices are passed on as they are. An outlet patches whichever paired model
        /// exists. An update that comes before any model exists is dropped, because the later build
        /// reads the current outlet values.
        /// </summary>
        void handleOutletUpdates(HostEntry j, SOLNOTECBaseDevice d)
            {
            onConsole?.Invoke("handleOutletUpdates from :: " + j.Address + " :: device ::" + d?.ID);
            if (isDisposed)
                {
                return;
                }
            try
                {
                if (!(d is MiddleAtlanticOutlet outlet))
                    {
                    if (d != null)
                        {
                        onUpdate(d);
                        }
                    return;
                    }

                CPLLCSDKPairedListRelays powInfo = j.PairedRelays;
                if (j.PairedModel != null)
                    {
                    SOLNOTECPowerControllerDevice powCont = j.PowerController;

                    // Banks are matched by outlet ID. An outlet with no bank is ignored.
                    SOLNOTECBaseDevice innerDevice = powCont.Capabilities.powerBankContainer.banks.FirstOrDefault(b => b.ID == outlet.ID);
                    if (innerDevice == null)
                        {
                        return;
                        }
                    innerDevice.isAvailable = outlet.isAvailable;
                    innerDevice.Capabilities.powerBank.isOn = outlet.isOn;
                    innerDevice.Capabilities.deviceComponentLabel.text = outlet.Name;

                    powCont.isAvailable = j.Controller.isOnline;
                    // The whole power controller is pushed again, with its availability taken from
                    // the unit's online state.
                    onUpdate(powCont);
                    }
                else
                    if (powInfo != null)
                    {
                    setOutletValue(powInfo, outlet);

                    j.RelayDevice.isAvailable = j.Controller.isOnline;
                    onUpdate(j.RelayDevice);
                    }
                }
            catch (Exception e)
                {
                onException("Error during handlePortUpdates :: ", e);
                }
            }

        /// <summary>
        /// Outlets 1 to 8 map to relay slots 0 to 7, so outlet 3 fills slot 2. Outlet 0 or 9 is
        /// ignored. Names are refreshed only when setDeviceName reports that the name changed.
        /// </summary>
        void setOutletValue(CPLLCSDKPairedListRelays powInfo, MiddleAtlanticOutlet outlet)
            {
            onConsole?.Invoke($"setOutletValue for {PlatformTitle} from ({outlet.Number}) value {outlet.isOn} named {outlet.Name} :: ");

            if (outlet.Number < 1 || outlet.Number > 8)
                {
                return;
                }

            powInfo.setRelay(outlet.Number - 1, outlet);
            if (powInfo.setDeviceName(outlet.Number - 1, outlet.Name))
                {
                powInfo.refreshNames();
                }
            }
        /// <summary>
        /// For a known host whose old extension is a relay list or a power model, a new one is
        /// built from the current outlets under pairingLock. The new kind follows the current
        /// native power setting, so it can differ from the old one. Any other case goes to the
        /// base.
        /// </summary>
        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
            {
            onConsole?.Invoke("pairAgain for id " + device?.ID);

            try
                {
                HostEntry j = device == null ? null : findHost(device.ID);
                if (j != null)
                    {
                    if (old is CPLLCSDKPairedListRelays || old is CPLLCSDKPairedModel)
                        {
                        lock (pairingLock)
                            {
                            return generatePowerInformationFromOutlets(j);
                            }
                        }
                    }
                }
            catch (Exception e)
                {
                onException("pairAgain :: when pairing : ", e);
                }

            return base.pairAgain(old, device);
            }

        /// <summary>
        /// The base handles the re-pairing first. Then the fresh extension is recorded on the host
        /// entry, so later outlet updates reach the new one.
        /// </summary>
        protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
            {
            onConsole?.Invoke("onPairedAgain for id " + device?.ID);

            try
                {
                base.onPairedAgain(old, fresh, device);

                HostEntry j = device == null ? null : findHost(device.ID);
                if (j == null)
                    {
                    return;
                    }

                if (fresh is CPLLCSDKPairedListRelays relays)
                    {
                    j.PairedRelays = relays;
                    }

                if (fresh is CPLLCSDKPairedModel model)
                    {
                    j.PairedModel = model;
                    }
                }
            catch (Exception e)
                {
                onException("Error during onPairedAgain :: ", e);
                }
            }
        }
    }
