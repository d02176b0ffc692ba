using System;
using System.Threading;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;

namespace ElbeRen.Firmware
{
    /// <summary>
    /// Erases the programming tool's firmware in one bootloader session on
    /// SerialPortClass.currentPort, the same session as FirmwareProgramSPC1168Platform: reset into
    /// the loader, sync, then the erase command, then reset out.
    /// </summary>
    public static class FirmwareErase
    {
        /// <summary>
        /// No caller gives the erase bytes; they follow the loader's own style: 0x43 0xBC, then
        /// 0xFF 0x00 for a global erase, given 10 s to be acknowledged. Returns the text to show and
        /// never throws, as its callers hold downloadLocker without a finally.
        /// </summary>
        public static string FirmwareEraseProcess()
        {
            string msg;
            try
            {
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = true;
                }

                SerialPortClass.currentPort.RtsEnable = true;
                SerialPortClass.currentPort.DtrEnable = true;
                Thread.Sleep(10);
                SerialPortClass.currentPort.DtrEnable = false;
                Thread.Sleep(450);

                SerialPortClass.FlushSerialPortBuffers();

                if (SerialPortClass.Dispatch(new byte[] { 0x7F }, 2000) != (byte)Responses.ACK)
                {
                    msg = "CMD '0x7F' No ACK";
                }
                else if (SerialPortClass.Dispatch(new byte[] { 0x43, 0xBC }, 2000) != (byte)Responses.ACK)
                {
                    msg = "CMD '0x43' No ACK";
                }
                else if (SerialPortClass.Dispatch(new byte[] { 0xFF, 0x00 }, 10000) != (byte)Responses.ACK)
                {
                    msg = "Global erase followed '0x43' CMD No ACK";
                }
                else
                {
                    msg = "Firmware Erase Ok.";
                }

                SerialPortClass.currentPort.RtsEnable = false;
                SerialPortClass.currentPort.DtrEnable = true;
                Thread.Sleep(10);
                SerialPortClass.currentPort.DtrEnable = false;
            }
            catch (Exception ex)
            {
                msg = "Exception occurred when erasing. Details: " + ex.Message;
            }

            lock (SerialPortClass.rcvEventLocker)
            {
                SerialPortClass.isFilterDataReceivedEvent = false;
            }
            return msg;
        }
    }
}
