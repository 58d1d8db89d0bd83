using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>A binary sensor of a Middle Atlantic PDU, such as On Battery.</summary>
    public class MiddleAtlanticSensor : SOLNOTECBaseDevice
    {
        public MiddleAtlanticSensor(SOLNOTECMiddleAtlantic controller, string id, string type)
        {
            ID = id;
            // Named after its type until the unit has answered.
            Name = type;
            Manufacturer = "Middle Atlantic";
            Model = controller.Model;
        }

        /// <summary>The state that the paired binary sensor shows.</summary>
        public bool isActive { get; private set; }

        /// <summary>True when the state changed.</summary>
        public bool setActive(bool state)
        {
            if (state == isActive) { return false; }
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : {0} : {1}", Name, state)); }
            isActive = state;
            return true;
        }
    }
}
