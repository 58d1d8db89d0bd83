/*
 * Keeps each relay slot's on state, availability and name in arrays of the same length, and writes
 * them into one host entity keyed by the device's ID. Names go into the entity at construction and
 * at refreshNames. States are copied from outlets by setRelay and reach the entity only at
 * refresh, which returns that same entity every time.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A device paired with the host as a fixed list of relays, each showing an outlet's state.
    /// Slots are 0-based here; the host numbers them from 1 when numberFromOne is set.
    /// </summary>
    public class CPLLCSDKPairedListRelays : IPlatformExtension
    {
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECBaseDevice device;
        private readonly DriverEntity entity;
        private readonly int first;
        private readonly bool[] states;
        private readonly bool[] available;
        private readonly string[] names;

        /// <summary>Without names, slot n is called after the list, "name n".</summary>
        public CPLLCSDKPairedListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string name, int count, bool debug, string[] names, bool numberFromOne)
        {
            this.owner = owner;
            this.device = device;
            Debug = debug;
            // This offset is added to each slot index in the host's keys, so with numberFromOne,
            // slot 0 is written as relay1.
            first = numberFromOne ? 1 : 0;
            states = new bool[count];
            available = new bool[count];
            this.names = new string[count];
            for (int i = 0; i < count; i++)
            {
                // With name "Outlet", count 3, numberFromOne set and names holding two entries,
                // slot 2 becomes "Outlet 3". Names beyond count are ignored.
                this.names[i] = (names != null && i < names.Length) ? names[i] : name + " " + (i + first);
            }
            entity = new DriverEntity(device.ID);
            refreshNames();
        }

        public bool Debug { get; set; }

        public void setRelay(int index, MiddleAtlanticOutlet outlet)
        {
            // This only copies the outlet, and the host sees it at the next refresh. index is
            // 0-based and must be below count.
            states[index] = outlet.isOn;
            available[index] = outlet.isAvailable;
        }

        /// <summary>True when the name changed. The host gets it at refreshNames.</summary>
        public bool setDeviceName(int index, string name)
        {
            bool changed = names[index] != name;
            names[index] = name;
            return changed;
        }

        public void refreshNames()
        {
            for (int i = 0; i < names.Length; i++)
            {
                entity.Values["relay" + (i + first) + ".name"] = new DriverEntityValue(names[i]);
            }
        }

        public DriverEntity refresh()
        {
            if (Debug) { System.Console.WriteLine("{0} : CPLLCSDKPairedListRelays : refresh : {1}", owner.Name, device.ID); }
            // The device's own name and availability sit beside the per-slot values in the same
            // entity.
            entity.Values["name"] = new DriverEntityValue(device.Name);
            entity.Values["available"] = new DriverEntityValue(device.isAvailable);
            for (int i = 0; i < states.Length; i++)
            {
                entity.Values["relay" + (i + first) + ".on"] = new DriverEntityValue(states[i]);
                entity.Values["relay" + (i + first) + ".available"] = new DriverEntityValue(available[i]);
            }
            return entity;
        }
    }
}
