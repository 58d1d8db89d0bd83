/*
 * Makes the button-list device build an interlock list, exposing that list's current value and
 * passing mode changes on to it, with each step echoed to the console callback.
 */
namespace SOLNOTEC.SDK.Device
{
    using Extension;

    using SOLNOTEC.BaseClass;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        public string Current
        {
            // Yields an empty string when the list is not an interlock list or its Current is
            // null.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        /// <summary>
        /// Only logs if the list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("Set Mode for " + Owner.Name + " -> " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("Building ButtonList for {0} -> {1} -> {2}", Owner.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(Owner, Device.coverType, 100, item, number);
        }
    }
}
