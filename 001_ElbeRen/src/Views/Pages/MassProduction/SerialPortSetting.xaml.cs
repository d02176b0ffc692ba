/*
 * A dialog that edits the serial settings held in the static SerialPortClass.serialGlobalSetting.
 * The constructor restores each combo box from the stored indices. Executing
 * SerialPortSettingCommand reads the boxes' text back into both the numeric or enum values and the
 * matching indices, then closes the window. Because the setting is static, the stored indices are
 * what the next instance of this window shows, so each value and its index must be kept in step.
 */
using ElbeRen.SerialPort;
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Input;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// SerialPortSetting.xaml 的交互逻辑
    /// </summary>
    public partial class SerialPortSetting : Window
    {
        /// <summary>
        /// Static, so every window instance and the XAML that invokes it share one command; each
        /// instance binds its own handlers in the constructor.
        /// </summary>
        public static RoutedCommand SerialPortSettingCommand = new();

        public SerialPortSetting()
        {
            InitializeComponent();
            // Restores the last saved choices; an index of -1, which the stop-bit code stores for
            // "0" or unknown text, leaves that box with no selection.
            SerialPortBaudRate.SelectedIndex = SerialPortClass.serialGlobalSetting.baudRateIndex;
            SerialPortDataBits.SelectedIndex = SerialPortClass.serialGlobalSetting.dataBitsIndex;
            SerialPortParityBits.SelectedIndex = SerialPortClass.serialGlobalSetting.parityIndex;
            SerialPortStopBits.SelectedIndex = SerialPortClass.serialGlobalSetting.stopBitsIndex;
            CommandBindings.Add(new CommandBinding(SerialPortSettingCommand, SerialPortSetting_Executed, SerialPortSetting_Enabled));
        }

        private void SerialPortSetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Convert.ToInt32 throws a FormatException for non-numeric text, and this handler does
            // not catch it. An unlisted baud rate keeps its numeric value here but records index 0
            // below, so the box reopens on its first entry.
            SerialPortClass.serialGlobalSetting.baudRate = Convert.ToInt32(SerialPortBaudRate.Text);
            SerialPortClass.serialGlobalSetting.dataBits = Convert.ToInt32(SerialPortDataBits.Text);
            // Maps each text back to its list position so the constructor can reselect it, e.g.
            // "115200" gives 4; unmatched text falls back to index 0.
            switch (SerialPortBaudRate.Text)
            {
                case "9600":
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 0;
                    break;
                case "19200":
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 1;
                    break;
                case "38400":
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 2;
                    break;
                case "57600":
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 3;
                    break;
                case "115200":
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 4;
                    break;
                default:
                    SerialPortClass.serialGlobalSetting.baudRateIndex = 0;
                    break;
            }
            // Only the index is saved for data bits, since the numeric value was already set from
            // the text above.
            switch (SerialPortDataBits.Text)
            {
                case "7":
                    SerialPortClass.serialGlobalSetting.dataBitsIndex = 0;
                    break;
                case "8":
                    SerialPortClass.serialGlobalSetting.dataBitsIndex = 1;
                    break;
                case "9":
                    SerialPortClass.serialGlobalSetting.dataBitsIndex = 2;
                    break;
                default:
                    SerialPortClass.serialGlobalSetting.dataBitsIndex = 0;
                    break;
            }
            // Parity stores both the enum and the index; unknown text means Parity.None at index
            // 0.
            switch (SerialPortParityBits.Text)
            {
                case "None":
                    SerialPortClass.serialGlobalSetting.parity = Parity.None;
                    SerialPortClass.serialGlobalSetting.parityIndex = 0;
                    break;
                case "Even":
                    SerialPortClass.serialGlobalSetting.parity = Parity.Even;
                    SerialPortClass.serialGlobalSetting.parityIndex = 1;
                    break;
                case "Odd":
                    SerialPortClass.serialGlobalSetting.parity = Parity.Odd;
                    SerialPortClass.serialGlobalSetting.parityIndex = 2;
                    break;
                default:
                    SerialPortClass.serialGlobalSetting.parity = Parity.None;
                    SerialPortClass.serialGlobalSetting.parityIndex = 0;
                    break;
            }
            // Stop-bit indices are offset by one from the others: "1" is index 0, and "0" or
            // unknown text stores StopBits.None with index -1.
            switch (SerialPortStopBits.Text)
            {
                case "0":
                    SerialPortClass.serialGlobalSetting.stopBits = StopBits.None;
                    SerialPortClass.serialGlobalSetting.stopBitsIndex = -1;
                    break;
                case "1":
                    SerialPortClass.serialGlobalSetting.stopBits = StopBits.One;
                    SerialPortClass.serialGlobalSetting.stopBitsIndex = 0;
                    break;
                case "1.5":
                    SerialPortClass.serialGlobalSetting.stopBits = StopBits.OnePointFive;
                    SerialPortClass.serialGlobalSetting.stopBitsIndex = 1;
                    break;
                case "2":
                    SerialPortClass.serialGlobalSetting.stopBits = StopBits.Two;
                    SerialPortClass.serialGlobalSetting.stopBitsIndex = 2;
                    break;
                default:
                    SerialPortClass.serialGlobalSetting.stopBits = StopBits.None;
                    SerialPortClass.serialGlobalSetting.stopBitsIndex = -1;
                    break;
            }
            this.Close();
        }
        /// <summary>
        /// Always true, so the command is never disabled.
        /// </summary>
        private void SerialPortSetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
