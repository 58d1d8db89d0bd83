namespace SOLNOTEC.BaseClass
{
    /// <summary>A device shown as a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>How the host draws the buttons.</summary>
        public string coverType { get; set; } = string.Empty;
    }
}
