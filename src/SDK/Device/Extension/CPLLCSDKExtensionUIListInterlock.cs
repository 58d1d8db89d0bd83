using System;

namespace SOLNOTEC.SDK.Device.Extension
{
    /// <summary>A button list in which one button at most is pressed: the current mode.</summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>coverType and size (a percentage) say how the host draws the buttons.</summary>
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number) : base(owner, item, number)
        {
            CoverType = coverType;
            Size = size;
        }

        public string CoverType { get; }
        public int Size { get; }

        /// <summary>The label of the pressed button, empty when none is.</summary>
        public string Current
        {
            get
            {
                int index = Array.IndexOf(Pressed, true);
                return index < 0 ? string.Empty : Labels[index];
            }
        }

        /// <summary>
        /// Presses the button of the mode and releases the others. A mode without a button takes
        /// the first free one; with none free, it is dropped.
        /// </summary>
        public void setMode(string mode)
        {
            int index = Array.IndexOf(Labels, mode);
            if (index < 0) { index = Array.IndexOf(Labels, string.Empty); }
            if (index < 0) { return; }
            Labels[index] = mode;
            for (int i = 0; i < Pressed.Length; i++) { Pressed[i] = i == index; }
        }
    }
}
