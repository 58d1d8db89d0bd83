using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>One switched outlet of a Middle Atlantic PDU.</summary>
    public class MiddleAtlanticOutlet : SOLNOTECBaseDevice
    {
        public MiddleAtlanticOutlet(SOLNOTECMiddleAtlantic controller, int number)
        {
            Number = number;
            // The unit's address keeps the ID apart from the same outlet on other units.
            ID = "middle-atlantic-" + controller.Address.Replace('.', '_').Replace(':', '_') + "-outlet-" + number;
            Name = "Outlet " + number;
            Manufacturer = "Middle Atlantic";
            Model = controller.Model;
        }

        public int Number { get; }
        public bool isOn { get; private set; }

        /// <summary>True when the state or the name changed.</summary>
        public bool setOutlet(bool on, string name)
        {
            bool changed = on != isOn || name != Name;
            if (changed && onConsole != null) { onConsole(string.Format("Middle Atlantic : outlet {0} : on={1} name={2}", Number, on, name)); }
            isOn = on;
            Name = name;
            return changed;
        }
    }
}
