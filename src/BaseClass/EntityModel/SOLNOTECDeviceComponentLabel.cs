namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>The number and text under which a part of a device is shown.</summary>
    public class SOLNOTECDeviceComponentLabel
    {
        public int number;
        public string text = string.Empty;
    }
}
