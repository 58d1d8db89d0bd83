namespace SOLNOTEC.SDK.Device.Extension
{
    /// <summary>What builds and holds a device's extensions, named in their traces.</summary>
    public interface ICPLLCOwner
    {
        string Name { get; }
    }
}
