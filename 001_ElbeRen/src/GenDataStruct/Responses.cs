namespace ElbeRen.GenDataStruct
{
    /// <summary>
    /// Reply bytes of the serial protocol.
    /// </summary>
    public enum Responses : byte
    {
        ACK = 0x79
    }
}
