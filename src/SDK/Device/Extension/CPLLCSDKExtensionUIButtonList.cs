namespace SOLNOTEC.SDK.Device.Extension
{
    /// <summary>A list of a fixed number of buttons for one item, each with a label and a pressed state.</summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            Owner = owner;
            Item = item;
            Labels = new string[number];
            Pressed = new bool[number];
            for (int i = 0; i < number; i++) { Labels[i] = string.Empty; }
        }

        public ICPLLCOwner Owner { get; }
        public string Item { get; }
        /// <summary>An empty label is a free button.</summary>
        public string[] Labels { get; }
        public bool[] Pressed { get; }
    }
}
