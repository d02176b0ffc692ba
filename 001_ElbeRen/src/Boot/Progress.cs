using System;
using ElbeRen.FuncStatus;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;

namespace ElbeRen.Boot
{
    /// <summary>
    /// Starts a session with the programming tool on SerialPortClass.currentPort. No caller gives
    /// the bytes; they are chosen in the protocol's own style, a command byte and its complement
    /// answered by ACK (0x79) within 2 s, and the session is left with 0x99 0x66.
    /// </summary>
    public static class Progress
    {
        /// <summary>
        /// Download mode (the tool stores a project): 0x5A 0xA5.
        /// </summary>
        public static FunctionStatus.FuncStatus EnterDownloadMode()
        {
            return EnterMode(new byte[] { 0x5A, 0xA5 });
        }

        /// <summary>
        /// Direct mode (the tool passes writes straight to the target chip): 0x5B 0xA4.
        /// </summary>
        public static FunctionStatus.FuncStatus EnterDirectMode()
        {
            return EnterMode(new byte[] { 0x5B, 0xA4 });
        }

        /// <summary>
        /// ERROR also when the port is closed or gone: some callers have no try/catch.
        /// </summary>
        private static FunctionStatus.FuncStatus EnterMode(byte[] command)
        {
            try
            {
                return (SerialPortClass.Dispatch(command, 2000) == (byte)Responses.ACK) ? FunctionStatus.FuncStatus.OK : FunctionStatus.FuncStatus.ERROR;
            }
            catch (Exception)
            {
                return FunctionStatus.FuncStatus.ERROR;
            }
        }
    }
}
