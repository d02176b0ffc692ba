namespace ElbeRen.SerialPort
{
    /// <summary>
    /// Whether the program has a serial device open.
    /// </summary>
    public enum DeviceStatus
    {
        Open,
        Close
    }
}
