namespace SOLNOTEC.Support
{
    /// <summary>
    /// How SOLNOTECHttp sends a request. The web consoles driven here are read with GET only.
    /// </summary>
    public enum TransferProtocol
    {
        GetRequest
    }
}
