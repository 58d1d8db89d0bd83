namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>How the host shows a paired device.</summary>
    public enum DeviceUxCategory
    {
        PowerController,
        BinarySensor
    }
}
