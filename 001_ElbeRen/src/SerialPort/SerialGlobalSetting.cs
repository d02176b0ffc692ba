using System.IO.Ports;

namespace ElbeRen.SerialPort
{
    /// <summary>
    /// The serial settings chosen in the SerialPortSetting dialog. Each index is the position of the
    /// value in the dialog's list (baud 9600..115200 = 0..4, data bits 7/8/9 = 0..2, parity
    /// None/Even/Odd = 0..2, stop bits 1/1.5/2 = 0..2). The defaults are 115200, 8, None, One.
    /// </summary>
    public class SerialGlobalSetting
    {
        public int baudRate = 115200;
        public int dataBits = 8;
        public Parity parity = Parity.None;
        public StopBits stopBits = StopBits.One;

        public int baudRateIndex = 4;
        public int dataBitsIndex = 1;
        public int parityIndex = 0;
        public int stopBitsIndex = 0;
    }
}
