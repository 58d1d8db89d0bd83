using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list-buttons device with its list of buttons, built by newList for the device's item.
    /// </summary>
    public abstract class CPLLCSDKDeviceButtonList
    {
        protected CPLLCSDKExtensionUIButtonList _list;
        public Action<string> onConsole;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            Owner = owner;
            Device = device;
            _list = newList(item, number);
        }

        public ICPLLCOwner Owner { get; }
        public SOLNOTECListButtonsDevice Device { get; }

        /// <summary>Runs in the constructor, once Owner and Device are set.</summary>
        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);
    }
}
