/*
 * Drives the SPC1169 programming page. It opens and closes a shared serial port, loads a .hex file
 * into static buffers sorted by address range, and pushes that data over an acknowledged, framed
 * serial protocol. Each button is a RoutedCommand. Its Executed handler checks port and selection
 * state on the UI thread, then starts a worker thread for the long job. The program, on-line
 * download and firmware workers share SerialPortClass.downloadLocker through Monitor.TryEnter, so
 * a job started while another holds it prints a wait notice and quits. A successful hex selection
 * must come first, since both download paths refuse to start until it sets
 * ViewModel.UserDataSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ElbeRen.SerialPort;
using ElbeRen.FileParse;
using ElbeRen.GenDataStruct;
using ElbeRen.FuncStatus;
using ElbeRen.Boot;
using ElbeRen.Firmware;
using Wpf.Ui.Controls;
using ElbeRen.Views.Windows;
using ElbeRen.ViewModels.Pages.MassProduction;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// Interaction logic for SPC1169PlatformPage.xaml
    /// </summary>
    public partial class SPC1169PlatformPage : INavigableView<SPC1169PlatformViewModel>
    {
        /// <summary>
        /// Required by INavigableView and set once in the constructor. Through DataContext it
        /// carries the flyout, print-out, random-code and busy flags that the handlers and workers
        /// read and write.
        /// </summary>
        public SPC1169PlatformViewModel ViewModel
        {
            get;
        }

        /// <summary>
        /// Port state shared with other users of the same ShareParam: the current port name, the
        /// open/close button text and the enable and check flags. OpenSerialPort_Executed and
        /// HandleUsbUnplugged keep these in step.
        /// </summary>
        public ShareParam SPC1169PlatformSerialShareParam { get; }
        /// <summary>
        /// Static, so the last accepted file name is shared by every instance of this page. It
        /// holds the full file name with its extension and is written into the project info record
        /// during programming.
        /// </summary>
        private static string ProjectName = string.Empty;
        /// <summary>
        /// Upper limit, in UTF-8 bytes, for the selected file name with its extension. The project
        /// info record always reserves exactly this many bytes for the name and pads shorter names
        /// with zeros.
        /// </summary>
        private static uint MaxProjectNameLenByte = 20;
        // commands
        public static RoutedCommand SPC1169PlatformSerialPortCommand = new RoutedCommand();
        /// <summary>
        /// Static routed commands that the XAML refers to. The constructor binds each one to an
        /// Executed and an Enabled handler of this page instance, and every Enabled handler here
        /// always allows execution.
        /// </summary>
        public static RoutedCommand SPC1169PlatformSerialPortSettingCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformDataSelectCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformOnLineDownloadCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformDataSecuritySettingCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformProgramCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformUpdateFirmwareCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformEraseFlashCommand = new RoutedCommand();
        public static RoutedCommand SPC1169PlatformCheckTarDataCRCCommand = new RoutedCommand();

        /// <summary>
        /// Blocks parsed from the last chosen hex file. They are filled through the out parameter
        /// of the extraction call and then sorted by address into the static buffers below.
        /// </summary>
        private IList<DataBlock> HexDataBlocks = null;

        /// <summary>
        /// These static buffers are shared by all instances of the page and outlive a single
        /// selection. A new hex selection that parses cleanly sets every one of them to null before
        /// refilling the ones its blocks match.
        /// </summary>
        private static byte[] FlashData = null;
        private static byte[] DownloadData = null;

        /// <summary>
        /// Bytes of a block that starts exactly at 0x1001FFF0. The value stays null when the file
        /// has no such block, and in that case no config record is built or sent.
        /// </summary>
        private static byte[] ConfigData = null;
        private static byte[] OTPData = null;
        /// <summary>
        /// Bytes of a block starting between 0x11002000 and 0x11005000, padded with 0xFF to a
        /// multiple of 8. If several such blocks exist, each one overwrites the last, so only the
        /// final one is kept.
        /// </summary>
        private static byte[] UserOTPData = null;
        /// <summary>
        /// Blocks starting from 0x10000000 up to 0x1001FFF0, each padded to a multiple of 8 bytes
        /// and keeping its hex address, in file order. Both download paths write them to those
        /// addresses.
        /// </summary>
        private static List<DataBlock> AdditionalDatas = new List<DataBlock>();

        /// <summary>
        /// Each Executed handler creates a fresh thread and stores it in its field, replacing any
        /// earlier reference. No code here joins or stops these threads.
        /// </summary>
        private Thread OnLineDownloadUserDataProcThread = null;
        private Thread DownloadUserDataProcThread = null;
        private Thread UpdateFirmwareProcThread = null;
        private Thread EraseProcessThread = null;
        private Thread CheckTarDataCRCProcessThread = null;

        /// <summary>
        /// Stores the view model and shared port state, binds the XAML to this page, resets the
        /// progress bar, binds all nine commands and subscribes to the main window's unplug event.
        /// </summary>
        public SPC1169PlatformPage(SPC1169PlatformViewModel viewModel, ShareParam serialShare)
        {
            ViewModel = viewModel;
            SPC1169PlatformSerialShareParam = serialShare;
            // The page itself is the binding source, so XAML paths go through ViewModel and
            // SPC1169PlatformSerialShareParam.
            DataContext = this;
            // InitializeComponent creates the named controls, so the progress bar and command
            // setup below can only come after it.
            InitializeComponent();
            // init PRG bar value = 0;
            SPC1169PlatformProgressBar.Value = 0;

            // set command link to execute function
            CommandBindings.Add(new CommandBinding(SPC1169PlatformSerialPortCommand, OpenSerialPort_Executed, OpenSerialPort_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformSerialPortSettingCommand, SerialPortSetting_Executed, SerialPortSetting_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformDataSelectCommand, SelectUserData_Executed, SelectUserData_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformOnLineDownloadCommand, OnLineDownloadUserData_Executed, OnLineDownloadUserData_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformDataSecuritySettingCommand, UserDataSecuritySetting_Executed, UserDataSecuritySetting_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformProgramCommand, ProgramUserData_Executed, ProgramUserData_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformUpdateFirmwareCommand, UpdateFirmware_Executed, UpdateFirmware_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformEraseFlashCommand, EraseFlash_Executed, EraseFlash_Enabled));
            CommandBindings.Add(new CommandBinding(SPC1169PlatformCheckTarDataCRCCommand, CheckTarDataCRC_Executed, CheckTarDataCRC_Enabled));

            // UI
            (System.Windows.Application.Current.MainWindow as MainWindow).SerialUSBUnplugged += HandleUsbUnplugged;
        }

        /// <summary>
        /// Opens the view model's flyout with the given text. Success, Error and Informational pick
        /// green, red and blue; any other level keeps whatever colour was set last. Only the file
        /// selection handler calls it.
        /// </summary>
        private void SetFlyoutContent(InfoBarSeverity level, string content)
        {
            if (level == InfoBarSeverity.Success)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Green;
            }
            else if (level == InfoBarSeverity.Error)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Red;
            }
            else if (level == InfoBarSeverity.Informational)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Blue;
            }
            ViewModel.IsUserDataFileSelectFlyoutOpen = true;
            ViewModel.UserDataFileSelectFlyoutContent = content;
        }

        /// <summary>
        /// Appends one line to the output text, while a null or empty message clears it instead;
        /// every command run starts by clearing. Worker threads call it directly, setting the view
        /// model property from off the UI thread.
        /// </summary>
        private void PrintMesg(string mesg)
        {
            if (string.IsNullOrEmpty(mesg))
            {
                ViewModel.PrintInfoContent = string.Empty;
            }
            else
            {
                ViewModel.PrintInfoContent += mesg + "\n";
            }
        }

        /// <summary>
        /// Switches the bar to indeterminate mode from any thread. Dispatcher.Invoke runs the
        /// change on the UI thread and blocks the caller until it is done.
        /// </summary>
        private void StartProgressBar()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SPC1169PlatformProgressBar.Value = 0;
                SPC1169PlatformProgressBar.IsIndeterminate = true;
            });
        }

        /// <summary>
        /// Ends the animation and shows a fixed value. Callers pass 100 for success, 10 for failure
        /// and 0 when the user picks nothing to erase.
        /// </summary>
        private void StopProgressBar(int val)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SPC1169PlatformProgressBar.IsIndeterminate = false;
                SPC1169PlatformProgressBar.Value = val;
            });
        }

        /// <summary>
        /// Reads the random-code check box for a worker thread. Invoke is synchronous, so ret has
        /// been written by the time it returns.
        /// </summary>
        private bool IsChkRandSelected()
        {
            bool ret = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                ret = SPC1169PlatformChkRandom.IsChecked.Value;
            });

            return ret;
        }
        /// <summary>
        /// Runs when the main window raises SerialUSBUnplugged. It puts the shared toggle back to
        /// its unchecked look with the button offering Open again.
        /// </summary>
        private void HandleUsbUnplugged()
        {
            // unchecked the serial port check box
            SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
            // set the serial status to Open
            SPC1169PlatformSerialShareParam.SerialPortStatus = "Open";
        }

        #region serial
        /// <summary>
        /// Toggles the port whose name is in SPC1169PlatformSerialPortName. With no devices or an
        /// unknown name it only unchecks the toggle; a port the device manager reports as closed is
        /// configured and opened, and an open one is closed. The outcome is recorded in the shared
        /// param and the device manager.
        /// </summary>
        private void OpenSerialPort_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Early exits leave the toggle unchecked so the UI never shows an open port that does
            // not exist.
            if (MainWindow.deviceManager.DeviceCount == 0)
            {
                SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
                return;
            }

            string currPort = SPC1169PlatformSerialPortName.Text;
            // The name must be one the device manager knows before the shared port object is
            // touched.
            if (!MainWindow.deviceManager.IsDeviceValid(currPort))
            {
                SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
                return;
            }

            // Open or closed is taken from the device manager's record, not from the port object
            // itself.
            if (MainWindow.deviceManager.IsDeviceOpen(currPort) == false)
            {
                try
                {
                    // All ports go through the single shared SerialPortClass.currentPort,
                    // configured from serialGlobalSetting before Open so it opens with the saved
                    // settings.
                    SerialPortClass.currentPort.PortName = currPort;
                    SerialPortClass.currentPort.BaudRate = SerialPortClass.serialGlobalSetting.baudRate;
                    SerialPortClass.currentPort.DataBits = SerialPortClass.serialGlobalSetting.dataBits;
                    SerialPortClass.currentPort.Parity = SerialPortClass.serialGlobalSetting.parity;
                    SerialPortClass.currentPort.StopBits = SerialPortClass.serialGlobalSetting.stopBits;
                    // If Open throws, for example on a busy or missing port, the catch below
                    // restores the closed-port state and nothing is recorded in the device
                    // manager.
                    SerialPortClass.currentPort.Open();
                    // add current device
                    MainWindow.deviceManager.CurrentDeviceName = currPort;
                    // add to deivice manager
                    MainWindow.deviceManager.AddDevice(currPort, DeviceStatus.Open);

                    // save
                    SPC1169PlatformSerialShareParam.CurrentSerialPortName = currPort;

                    // change button bitmap to close
                    SPC1169PlatformSerialShareParam.SerialPortSelectEnabled = false;
                    SPC1169PlatformSerialShareParam.SerialPortSettingEnabled = false;
                    SPC1169PlatformSerialShareParam.SerialPortIsChecked = true;
                    // The status text names the next action, so an opened port shows Close. Port
                    // selection and settings stay disabled while it is open.
                    SPC1169PlatformSerialShareParam.SerialPortStatus = "Close";
                    SPC1169PlatformSerialShareParam.SerialPortIsChecked = true;
                }
                catch (Exception)
                {
                    // Any failure while configuring or opening leaves the state looking like a
                    // closed port with no name, which the download handlers reject.
                    SPC1169PlatformSerialShareParam.SerialPortSelectEnabled = true;
                    SPC1169PlatformSerialShareParam.SerialPortSettingEnabled = true;
                    SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
                    SPC1169PlatformSerialShareParam.SerialPortStatus = "Open";
                    SPC1169PlatformSerialShareParam.CurrentSerialPortName = string.Empty;
                    SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
                }
            }
            else
            {
                // Closing records DeviceStatus.Close and clears CurrentSerialPortName, the first
                // thing the download handlers test.
                SerialPortClass.currentPort.Close();
                MainWindow.deviceManager.AddDevice(currPort, DeviceStatus.Close);
                SPC1169PlatformSerialShareParam.CurrentSerialPortName = string.Empty;
                SPC1169PlatformSerialShareParam.SerialPortSelectEnabled = true;
                SPC1169PlatformSerialShareParam.SerialPortSettingEnabled = true;
                SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
                SPC1169PlatformSerialShareParam.SerialPortStatus = "Open";
                SPC1169PlatformSerialShareParam.SerialPortIsChecked = false;
            }
        }

        private void OpenSerialPort_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void SerialPortSetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens the port settings dialog modally; the UI thread waits at ShowDialog until it
            // closes.
            SerialPortSetting spSetting = new SerialPortSetting();
            spSetting.Width = 400;
            spSetting.Height = 200;
            spSetting.ShowDialog();
        }

        private void SerialPortSetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion

        /// <summary>
        /// Sums 16-bit little-endian words of blocks starting inside 0x10000000–0x1001FFFF or
        /// 0x11002000–0x11004FFF, folding carries back in, and returns the complement. An odd
        /// trailing byte counts with high byte 0xFF. Example: one block 01 02 03 gives 0x0201, then
        /// 0xFF03, total 0x10104, folded to 0x0105, result 0xFEFA.
        /// </summary>
        ushort GetChecksum16(IList<DataBlock> dataBlocks)
        {
            uint result16 = 0;

            foreach (DataBlock dataBlock in dataBlocks)
            {
                // Only the start address is tested, so a block that starts inside a range is
                // summed whole even if it runs past the range end.
                if (!((dataBlock.Address >= 0x10000000 && dataBlock.Address < 0x10020000)
                    || (dataBlock.Address >= 0x11002000 && dataBlock.Address < 0x11005000)))
                {
                    continue;
                }

                uint dataBytesCnt = dataBlock.DataSize;
                // Bytes pair as low then high: 0x34 followed by 0x12 becomes 0x1234.
                for (int i = 0; i < dataBytesCnt / 2; i++)
                {
                    uint tmp = dataBlock.Data[(i * 2 + 1)];
                    tmp <<= 8;
                    tmp += dataBlock.Data[(i * 2)];
                    result16 += tmp;

                    // One subtraction of 0xFFFF is always enough: the sum before adding is at most
                    // 0xFFFF and a word at most 0xFFFF, so it never passes 0x1FFFE.
                    if (result16 > 0xffff)
                    {
                        result16 -= 0xffff;
                    }
                }

                // An odd length leaves the last byte outside the loop. It is added with 0xFF as
                // its high byte, as if the block were padded by one 0xFF.
                if ((dataBytesCnt % 2) != 0)
                {
                    result16 += dataBlock.Data[dataBytesCnt - 1];
                    // Add 0xFF
                    result16 += 0xff00;
                    if (result16 > 0xffff)
                    {
                        result16 -= 0xffff;
                    }
                }
            }
            // The mask keeps the complement to 16 bits; an empty list or a sum of 0 comes out as
            // 0xFFFF.
            result16 = ~result16 & 0xffff;

            return (ushort)result16;
        }

        #region select user data
        /// <summary>
        /// Lets the user pick a hex file, checks its name length, parses it and sorts its blocks by
        /// address into the static buffers. ViewModel.UserDataSelected becomes true only when every
        /// block falls into a known region. A failure after parsing starts leaves it false, and
        /// that flag is what both download handlers test.
        /// </summary>
        private void SelectUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Filter = "Hex Files (*.hex)|*.hex;*.HEX";
            bool? result = ofd.ShowDialog();

            //Check file name validation
            if (Encoding.UTF8.GetByteCount(System.IO.Path.GetFileName(ofd.FileName)) > MaxProjectNameLenByte)
            {
                SPC1169PlatformUserDataFilePath.Content = string.Empty;
                SetFlyoutContent(InfoBarSeverity.Error, "File name length can not bigger than " + MaxProjectNameLenByte.ToString() + " bytes.");
                return;
            }

            if (result == true)
            {
                string hexFilePath = ofd.FileName;
                // No comment.
                CptResult ext_result = new CptResult();

                // The project selected flag is set again only once every block of the new file
                // has been taken.
                ViewModel.UserDataSelected = false;

                // The path is shown before parsing; every failure below blanks it again.
                SPC1169PlatformUserDataFilePath.Content = hexFilePath;
                // extract data
                ext_result = FlashFile.ExtractBlockDataFromHexFile(hexFilePath, out HexDataBlocks);
                if (ext_result.ErrorOccurred)
                {
                    SPC1169PlatformUserDataFilePath.Content = string.Empty;
                    SetFlyoutContent(InfoBarSeverity.Error, "Extract Hex file error.");
                    return;
                }
                if (HexDataBlocks == null)
                {
                    SPC1169PlatformUserDataFilePath.Content = string.Empty;
                    SetFlyoutContent(InfoBarSeverity.Error, "Extract Hex file error.");
                }
                else
                {
                    // reset
                    FlashData = null;
                    // Clearing all buffers first keeps blocks from an earlier file from mixing
                    // with this one. Only matching blocks below set them again.
                    DownloadData = null;

                    ConfigData = null;
                    OTPData = null;
                    UserOTPData = null;

                    ProjectName = string.Empty;
                    // A fresh list replaces the old one, so user code starts from no blocks for
                    // this file.
                    AdditionalDatas = new List<DataBlock>();

                    // Stored with its extension, for example app.hex, which is how it later
                    // appears in the project info record.
                    ProjectName = System.IO.Path.GetFileName(hexFilePath);

                    // Regions are tested by start address in the order OTP, user code, config, and
                    // the first match wins.
                    foreach (DataBlock dataBlock in HexDataBlocks)
                    {
                        //UserOTP?
                        if (dataBlock.Address >= 0x11002000 && dataBlock.Address < 0x11005000)
                        {
                            if ((dataBlock.DataSize % 8) != 0)
                            {
                                // Padding example: a 13-byte block becomes 13 + 8 - 5 = 16 bytes,
                                // with bytes 13 to 15 set to 0xFF. A 16-byte block is used as it
                                // is.
                                uint newDatasize = dataBlock.DataSize + 8 - dataBlock.DataSize % 8;
                                UserOTPData = new byte[newDatasize];
                                for (int i = 0; i < dataBlock.DataSize; i++)       // forcibly fill 0xFF to mult with 8
                                {
                                    UserOTPData[i] = dataBlock.Data[i];
                                }
                                for (int i = (int)dataBlock.DataSize; i < newDatasize; i++)       // forcibly fill 0xFF to mult with 8
                                {
                                    UserOTPData[i] = 0xFF;
                                }
                            }
                            else
                            {
                                UserOTPData = dataBlock.Data;
                            }
                        }
                        //User code?
                        else if (dataBlock.Address >= 0x10000000 && dataBlock.Address < 0x1001FFF0)
                        {
                            if ((dataBlock.DataSize % 8) != 0)
                            {
                                // Same rounding up to a multiple of 8 as the OTP branch, filling
                                // the extra bytes with 0xFF.
                                uint newDatasize = dataBlock.DataSize + 8 - dataBlock.DataSize % 8;
                                byte[] data = new byte[newDatasize];
                                for (int i = 0; i < dataBlock.DataSize; i++)       // forcibly fill 0xFF to mult with 8
                                {
                                    data[i] = dataBlock.Data[i];
                                }
                                for (int i = (int)dataBlock.DataSize; i < newDatasize; i++)       // forcibly fill 0xFF to mult with 8
                                {
                                    data[i] = 0xFF;
                                }
                                // The padded bytes go into a new block that keeps the original
                                // start address. The parsed block itself is not changed.
                                DataBlock block = new DataBlock();
                                block.Add(data);
                                block.Address = dataBlock.Address;
                                AdditionalDatas.Add(block);
                            }
                            else
                            {
                                AdditionalDatas.Add(dataBlock);
                            }
                        }
                        //Flash controller configuration?
                        else if (dataBlock.Address >= 0x1001FFF0 && dataBlock.Address < 0x10020000)
                        {
                            // Config is accepted only as a block starting exactly at 0x1001FFF0
                            // whose length is a multiple of 8. Otherwise the selection stops with
                            // the path blanked and no flyout. Buffers filled by earlier blocks
                            // stay set, but UserDataSelected stays false, so no download will
                            // start.
                            if (dataBlock.Address != 0x1001FFF0 || ((dataBlock.DataSize % 8) != 0))
                            {
                                SPC1169PlatformUserDataFilePath.Content = string.Empty;
                                return;
                            }
                            else
                            {
                                // A later block at the same address would replace this one.
                                ConfigData = dataBlock.Data;
                            }
                        }
                        //Unrecognized Format?
                        else
                        {
                            // A block in any other region rejects the whole file the same way,
                            // with no message.
                            SPC1169PlatformUserDataFilePath.Content = string.Empty;
                            return;
                        }
                    }
                    // Reached only after every block matched a region. This is the gate both
                    // download commands check.
                    ViewModel.UserDataSelected = true;
                }
            }
            else
            {
                // On cancel only the path label is blanked. UserDataSelected and the buffers keep
                // whatever the previous selection left, so an earlier accepted file can still be
                // downloaded.
                SPC1169PlatformUserDataFilePath.Content = string.Empty;
            }
        }

        private void SelectUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion

        #region online download user data
        /// <summary>
        /// Checks for a named, open port and an accepted file on the UI thread, then hands the
        /// direct write to a worker. Any exception from these checks or the thread start is printed
        /// in full.
        /// </summary>
        private void OnLineDownloadUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                PrintMesg(string.Empty);

                // An empty name means no port has been opened through the shared param, or it was
                // closed.
                if (string.IsNullOrEmpty(SPC1169PlatformSerialShareParam.CurrentSerialPortName))
                {
                    PrintMesg("Please select a valid serial port!");
                    return;
                }

                // The name alone is not enough; the device manager must also list that port as
                // open.
                if (MainWindow.deviceManager.IsDeviceOpen(SPC1169PlatformSerialShareParam.CurrentSerialPortName) == false)
                {
                    PrintMesg("Please open the serial port[" + SPC1169PlatformSerialShareParam.CurrentSerialPortName + "]!");
                    return;
                }

                if (ViewModel.UserDataSelected == false)
                {
                    PrintMesg("Please select a User Date File!");
                    return;
                }

                // The worker decides for itself whether another job is running, so the click
                // returns at once and never blocks the UI.
                OnLineDownloadUserDataProcThread = new Thread(SPC1169PlatformOnLineDownloadUserDataProcess);
                OnLineDownloadUserDataProcThread.Start();
            }
            catch (Exception ex)
            {
                PrintMesg(ex.ToString());
            }
        }

        private void OnLineDownloadUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Writes only the user code blocks to their hex addresses in direct mode, skipping the
        /// project info, data info, OTP, random and config records the program path adds. Each
        /// chunk is three acknowledged steps: a 0x31 command, a checked address and a checked,
        /// length-prefixed payload. A final 0x99 leaves the mode.
        /// </summary>
        private void SPC1169PlatformOnLineDownloadUserDataProcess()
        {
            DataExtractor dataSource = new DataExtractor();
            byte[] addrLowHigh = new byte[4];
            byte[] sendbuffer = new byte[4];
            byte ack = 0;
            uint address = 0;
            CptResult result = new CptResult();
            // Up to 256 bytes go in each payload frame.
            int chunkSize = 256;

            // The busy flag drops before the lock attempt, and every exit path below sets it back
            // to true.
            ViewModel.NoProgressIsOnTheWay = false;
            // TryEnter with no timeout returns at once. If another job holds downloadLocker, this
            // one prints a notice and quits without touching the port.
            if (Monitor.TryEnter(SerialPortClass.downloadLocker) == false)
            {
                PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            StartProgressBar();
            PrintMesg("Program user data to target chip (by pass the tool) ...");
            try
            {
                // enter direct mode
                FunctionStatus.FuncStatus status = Progress.EnterDirectMode();
                // Direct mode must be entered before any frame; on error nothing has been written
                // yet.
                if (status == FunctionStatus.FuncStatus.ERROR)
                {
                    PrintMesg("Enter Direct Mode error.");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                // modify Write buffer size and filter data
                if (chunkSize > SerialPortClass.currentPort.WriteBufferSize)
                {
                    // The write buffer is raised to at least one chunk so a whole 256-byte payload
                    // frame fits. Both port buffers are then flushed before the exchange begins.
                    SerialPortClass.currentPort.WriteBufferSize = chunkSize;
                }
                SerialPortClass.FlushSerialPortBuffers();

                // Each block gets its own extractor, and the address restarts at that block's hex
                // address instead of following on from the previous block.
                for (int j = 0; j < AdditionalDatas.Count; j++)
                {
                    dataSource = new DataExtractor();
                    result = dataSource.Add(AdditionalDatas[j].Data);
                    // A failed Add stops the whole run, and blocks already written stay on the
                    // target.
                    if (result.ErrorOccurred)
                    {
                        PrintMesg("DataExtractor add data error!");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    address = AdditionalDatas[j].Address;
                    // Each pass sends one chunk and repeats while the extractor still holds data.
                    while (dataSource.HasData())
                    {
                        // ----------------prepare to send raw data---------------------
                        sendbuffer = new byte[]
                        {
                            0x31,
                            0xCE
                        };
                        // 0x31 announces a write. Its partner 0xCE is its bitwise complement, the
                        // same pattern as 0x99/0x66, 0x51/0xAE, 0x61/0x9E and 0x45/0xBA. Dispatch
                        // is given 2000 as the wait for the reply byte.
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("Download Raw Data - 0x31 No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send addr and checksum---------------------
                        addrLowHigh[0] = (byte)(address & 0xFF);
                        // The address goes lowest byte first: 0x10000200 is sent as 00 02 00 10,
                        // followed by the checksum of those four bytes.
                        addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                            addrLowHigh[0],
                            addrLowHigh[1],
                            addrLowHigh[2],
                            addrLowHigh[3],
                            addrCheckSum
                        };

                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("Download Raw Data - send addr No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send data and checksum---------------------
                        List<byte> dataBuffer = new List<byte>();

                        // A payload is preceded by its length minus one, so a full 256-byte chunk
                        // fits in one byte as 0xFF and an 88-byte tail goes as 0x57. The checksum
                        // covers the length byte and the data together.
                        byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);

                        // Data frames wait up to 5000, longer than the 2000 for command and
                        // address frames.
                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("Download Raw Data - send data No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // The address moves on by the bytes actually sent, so chunks of 256, 256
                        // and 88 from 0x10000000 land at 0x10000000, 0x10000100 and 0x10000200.
                        address += (uint)(chunkBuffer.Length);
                    }
                }

                // exit
                sendbuffer = new byte[]
                {
                        0x99,
                        0x66
                };
                // Success is reported only after the 0x99 exit is acknowledged; an earlier return
                // skips the exit command.
                ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                if (ack != (byte)Responses.ACK)
                {
                    PrintMesg("Exit Download Mode - No ACK");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                PrintMesg("Program User Date Directly to Target Chip Ok.");
                StopProgressBar(100);
                // Program user data flow end
            }
            catch (Exception ex)
            {
                // Any exception ends the run showing only its message, and the finally block below
                // still runs.
                PrintMesg("Details: " + ex.Message);
                StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            finally
            {
                // Runs on every exit once the lock is held. It sets the receive threshold to 1,
                // the read timeout to 5000 and the receive filter off, then releases
                // downloadLocker. This path does not raise them, so the reset leaves the port just
                // as a program run leaves it.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 1;
                SerialPortClass.currentPort.ReadTimeout = 5000;
                // The filter flag changes only under rcvEventLocker, the same lock used where the
                // program path sets it.
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = false;
                }
                // Released last, after the port settings above are restored, so a waiting job
                // starts only after that. Monitor.Exit runs on the worker thread that took the
                // lock.
                Monitor.Exit(SerialPortClass.downloadLocker);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }

        #endregion

        #region data security setting
        private void UserDataSecuritySetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens the security settings dialog for the SPC1169_Platform name modally.
            SecuritySetting sSetting = new SecuritySetting("SPC1169_Platform");
            sSetting.Height = 620;
            sSetting.Width = 600;
            sSetting.ShowDialog();
        }

        private void UserDataSecuritySetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion

        #region program user data
        /// <summary>
        /// Applies the same port and selection checks as the on-line download, then starts the
        /// program worker. Any exception here is reported as an invalid serial port.
        /// </summary>
        private void ProgramUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // if no project selected then no need to program it.
            try
            {
                PrintMesg(string.Empty);

                if (string.IsNullOrEmpty(SPC1169PlatformSerialShareParam.CurrentSerialPortName))
                {
                    PrintMesg("Please select a valid serial port!");
                    return;
                }

                if (MainWindow.deviceManager.IsDeviceOpen(SPC1169PlatformSerialShareParam.CurrentSerialPortName) == false)
                {
                    PrintMesg("Please open the serial port[" + SPC1169PlatformSerialShareParam.CurrentSerialPortName + "]!");
                    return;
                }

                if (ViewModel.UserDataSelected == false)
                {
                    PrintMesg("Please select a User Date File!");
                    return;
                }

                DownloadUserDataProcThread = new Thread(SPC1169PlatformDownloadUserDataProcess);
                DownloadUserDataProcThread.Start();
            }
            catch (System.Exception)
            {
                PrintMesg(string.Empty);
                PrintMesg("Please select a valid serial port!");
            }
        }

        private void ProgramUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Builds the records that describe the project, then writes them with the user code in
        /// download mode. Project info goes to 0, user code to its hex addresses and data info to
        /// 0x12000000. Then come the optional user OTP at 0x13001000, random code at 0x13000F00 and
        /// config at 0x13000600, with 0x99 to exit. It stops at the first missing ACK.
        /// </summary>
        private void SPC1169PlatformDownloadUserDataProcess()
        {
            ViewModel.NoProgressIsOnTheWay = false;
            if (Monitor.TryEnter(SerialPortClass.downloadLocker) == false)
            {
                PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            StartProgressBar();
            PrintMesg("Program User Date ...");

            CptResult result = new CptResult();
            try
            {
                // With a threshold of 32, the port raises DataReceived only once 32 bytes are
                // waiting, and the filter flag is raised under rcvEventLocker. The finally block
                // puts both back.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 32;
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = true;
                }

                // With no user code there is nothing to program, even if OTP or config data was
                // loaded, and the finally block still releases the lock.
                if (AdditionalDatas.Count == 0)
                {
                    PrintMesg("No User Raw Data!");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // crc is reused for each record built below; i counts name padding bytes.
                uint crc = 0;
                uint i = 0;
                // Project info record: a 4-byte jump flag of 1530, the name padded with zeros to
                // 20 bytes, then a CRC-32 over those 24 bytes, 28 bytes in all. Multi-byte fields
                // come from BitConverter and follow the machine's byte order.
                List<byte> newProjInfoDataBytes = new List<byte>();
                // Jump flag
                newProjInfoDataBytes.AddRange(BitConverter.GetBytes(1530u));
                // Project name

                newProjInfoDataBytes.AddRange(Encoding.UTF8.GetBytes(ProjectName).ToList<byte>());

                // Pads the name with zeros; for app.hex, which is 7 bytes, this adds 13, giving 20
                // name bytes.
                for (i = 0; i < MaxProjectNameLenByte - Encoding.UTF8.GetBytes(ProjectName).Length; i++)
                {
                    newProjInfoDataBytes.Add(0);
                }

                // 0xEDB88320 is the reflected CRC-32 polynomial; each CRC is appended after the
                // bytes it covers.
                crc = DataStructure.do_crc32(newProjInfoDataBytes.ToArray(), (uint)newProjInfoDataBytes.Count, 0xEDB88320);
                newProjInfoDataBytes.AddRange(BitConverter.GetBytes(crc));

                // DataInfo
                List<byte> dataInfo = DataStructure.GetDataInfoBytes(AdditionalDatas);

                // FlashCfg
                List<byte> newFlashCfgData = null;
                // Config record, built only when the file had a config block: flag, length, data,
                // a CRC of the data, then a CRC over everything before it. A 16-byte config gives
                // 4 + 4 + 16 + 4 + 4 = 32 bytes.
                if (ConfigData != null)
                {
                    newFlashCfgData = new List<byte>();

                    // Jump flag
                    newFlashCfgData.AddRange(BitConverter.GetBytes(1530u));

                    // Save the length of cfg data
                    newFlashCfgData.AddRange(BitConverter.GetBytes((uint)ConfigData.Length));

                    // flash cff data
                    newFlashCfgData.AddRange(ConfigData);

                    // flash cff data crc
                    crc = DataStructure.do_crc32(ConfigData, (uint)ConfigData.Length, 0xEDB88320);
                    // First CRC covers only ConfigData. The second covers flag, length,
                    // data and this first CRC.
                    newFlashCfgData.AddRange(BitConverter.GetBytes(crc));

                    // Calculate cfg crc
                    crc = DataStructure.do_crc32(newFlashCfgData.ToArray(), (uint)newFlashCfgData.Count, 0xEDB88320);
                    // The closing CRC covers 24 of those 32 bytes in the 16-byte example,
                    // including the first CRC.
                    newFlashCfgData.AddRange(BitConverter.GetBytes(crc));
                }

                // UserOTP
                List<byte> userOTPList = null;
                if (UserOTPData != null)
                {
                    // The OTP bytes, already padded to a multiple of 8, are wrapped by
                    // GetOTPInfoBytes before sending.
                    userOTPList = DataStructure.GetOTPInfoBytes(UserOTPData);
                }

                // Random
                List<byte> rndData = null;
                // Random record, only when the check box is ticked: flag, the hex value from
                // RNDCodeContent, a CRC over those 8 bytes, then 4 zero bytes, 16 in all. Text
                // that is not hex or does not fit 32 bits throws, and the catch ends the run
                // before anything is sent to the port.
                if (IsChkRandSelected())
                {
                    rndData = new List<byte>();

                    // Jump flag
                    rndData.AddRange(BitConverter.GetBytes(1530u));
                    // (4bytes) Rnd
                    uint rndCode = Convert.ToUInt32(ViewModel.RNDCodeContent.Trim(), 16);
                    rndData.AddRange(BitConverter.GetBytes(rndCode));
                    crc = DataStructure.do_crc32(rndData.ToArray(), (uint)rndData.Count, 0xEDB88320);
                    rndData.AddRange(BitConverter.GetBytes(crc));
                    // resv (4bytes)
                    rndData.Add(0x00);
                    rndData.Add(0x00);
                    rndData.Add(0x00);
                    rndData.Add(0x00);
                }

                // Framing state shared by all the write loops below; address and dataSource are
                // reset before each record.
                uint address = 0;
                DataExtractor dataSource = new DataExtractor();
                byte[] addrLowHigh = new byte[4];
                byte[] sendbuffer = new byte[4];
                byte ack = 0;
                int chunkSize = 256;

                // modify Write buffer size and filter data
                if (chunkSize > SerialPortClass.currentPort.WriteBufferSize)
                {
                    SerialPortClass.currentPort.WriteBufferSize = chunkSize;
                }
                SerialPortClass.FlushSerialPortBuffers();

                // Download mode is entered only after every record is built, so a build error
                // never leaves the tool in that mode.
                FunctionStatus.FuncStatus status = Progress.EnterDownloadMode();
                if (status == FunctionStatus.FuncStatus.ERROR)
                {
                    PrintMesg("Enter download mode error.");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // get remain free usr Rom Size;
                sendbuffer = new byte[]
                {
                    0x51,
                    0xAE
                };
                // 0x51 must be acknowledged before any write. A refusal is reported as the tool
                // having no room or a full user code region.
                ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                if (ack != (byte)Responses.ACK)
                {
                    PrintMesg("Get tool volume error or user code region is full");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }


                // Send Project Info Data
                dataSource = new DataExtractor();
                result = dataSource.Add(newProjInfoDataBytes.ToArray());
                if (result.ErrorOccurred)
                {
                    PrintMesg("DataExtractor add data error!");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // Project info is written from address 0, before the user code.
                address = 0;
                while (dataSource.HasData())
                {
                    // ----------------prepare to send raw data---------------------
                    sendbuffer = new byte[]
                    {
                        0x31,
                        0xCE
                    };
                    ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("Download Project Info - 0x31 No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // ----------------send addr and checksum---------------------
                    addrLowHigh[0] = (byte)(address & 0xFF);
                    addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                    addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                    addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                    byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                    sendbuffer = new byte[]
                    {
                        addrLowHigh[0],
                        addrLowHigh[1],
                        addrLowHigh[2],
                        addrLowHigh[3],
                        addrCheckSum
                    };

                    ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("Download Project Info - send addr No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // ----------------send data and checksum---------------------
                    List<byte> dataBuffer = new List<byte>();

                    byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                    dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                    dataBuffer.AddRange(chunkBuffer);
                    byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                    dataBuffer.Add(dataCheckSum);

                    ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                    // A refusal of the project info payload is reported as a possibly existing
                    // project. A file whose name is already on the tool needs renaming before it
                    // can be programmed.
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("Download Project Info - No ACK or the project has already existed in the tool, please Change the project name.");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    address += (uint)(chunkBuffer.Length);
                }

                // Send Raw Data Data
                address = 0;
                // User code follows, each block restarting at its own hex address as in the
                // on-line path.
                for (int j = 0; j < AdditionalDatas.Count; j++)
                {
                    dataSource = new DataExtractor();
                    result = dataSource.Add(AdditionalDatas[j].Data);
                    if (result.ErrorOccurred)
                    {
                        PrintMesg("DataExtractor add data error!");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    address = AdditionalDatas[j].Address;
                    while (dataSource.HasData())
                    {
                        // ----------------prepare to send raw data---------------------
                        sendbuffer = new byte[]
                        {
                            0x31,
                            0xCE
                        };
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send addr and checksum---------------------
                        addrLowHigh[0] = (byte)(address & 0xFF);
                        addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                            addrLowHigh[0],
                            addrLowHigh[1],
                            addrLowHigh[2],
                            addrLowHigh[3],
                            addrCheckSum
                        };

                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send data and checksum---------------------
                        List<byte> dataBuffer = new List<byte>();

                        byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);

                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        address += (uint)(chunkBuffer.Length);
                    }
                }

                // Send Data Info Data
                dataSource = new DataExtractor();
                // The data info bytes were built from the same AdditionalDatas before the mode was
                // entered.
                result = dataSource.Add(dataInfo.ToArray());
                if (result.ErrorOccurred)
                {
                    PrintMesg("DataExtractor add data error!");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // Data info is written from 0x12000000.
                address = 0x12000000;
                while (dataSource.HasData())
                {
                    // ----------------prepare to send config data---------------------
                    // send "1" indicate prepare to send data
                    sendbuffer = new byte[]
                    {
                        0x31,
                        0xCE
                    };
                    ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // ----------------send addr and checksum---------------------
                    addrLowHigh[0] = (byte)(address & 0xFF);
                    addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                    addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                    addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                    byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                    sendbuffer = new byte[]
                    {
                        addrLowHigh[0],
                        addrLowHigh[1],
                        addrLowHigh[2],
                        addrLowHigh[3],
                        addrCheckSum
                    };

                    ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // ----------------send data and checksum---------------------
                    List<byte> dataBuffer = new List<byte>();

                    byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                    dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                    dataBuffer.AddRange(chunkBuffer);
                    byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                    dataBuffer.Add(dataCheckSum);

                    ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    address += (uint)(chunkBuffer.Length);
                }

                // The OTP record is sent only when the file had an OTP block.
                if (userOTPList != null)
                {
                    // Send UserOTP Data
                    dataSource = new DataExtractor();
                    result = dataSource.Add(userOTPList.ToArray());
                    if (result.ErrorOccurred)
                    {
                        PrintMesg("DataExtractor add data error!");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // OTP data starts at 0x13001000.
                    address = 0x13001000;
                    while (dataSource.HasData())
                    {
                        // ----------------prepare to send config data---------------------
                        // send "1" indicate prepare to send data
                        sendbuffer = new byte[]
                        {
                            0x31,
                            0xCE
                        };
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send addr and checksum---------------------
                        addrLowHigh[0] = (byte)(address & 0xFF);
                        addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                            addrLowHigh[0],
                            addrLowHigh[1],
                            addrLowHigh[2],
                            addrLowHigh[3],
                            addrCheckSum
                        };

                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send data and checksum---------------------
                        List<byte> dataBuffer = new List<byte>();

                        byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);

                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        address += (uint)(chunkBuffer.Length);
                    }
                }

                // The random record is sent only when the check box was ticked when the records
                // were built.
                if (rndData != null)
                {
                    // Send Random Data
                    dataSource = new DataExtractor();
                    result = dataSource.Add(rndData.ToArray());
                    if (result.ErrorOccurred)
                    {
                        PrintMesg("DataExtractor add data error!");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // The random record starts at 0x13000F00.
                    address = 0x13000F00;
                    while (dataSource.HasData())
                    {
                        // ----------------prepare to send config data---------------------
                        // send "1" indicate prepare to send data
                        sendbuffer = new byte[]
                        {
                            0x31,
                            0xCE
                        };
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send addr and checksum---------------------
                        addrLowHigh[0] = (byte)(address & 0xFF);
                        addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                            addrLowHigh[0],
                            addrLowHigh[1],
                            addrLowHigh[2],
                            addrLowHigh[3],
                            addrCheckSum
                        };

                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send data and checksum---------------------
                        List<byte> dataBuffer = new List<byte>();

                        byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);

                        // Random data frames wait up to 3000 instead of 5000.
                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 3000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        address += (uint)(chunkBuffer.Length);
                    }
                }

                // The config record is sent last, after every other record.
                if (newFlashCfgData != null)
                {
                    // Send Config Data
                    dataSource = new DataExtractor();
                    result = dataSource.Add(newFlashCfgData.ToArray());
                    if (result.ErrorOccurred)
                    {
                        PrintMesg("DataExtractor add data error!");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // The config record starts at 0x13000600.
                    address = 0x13000600;
                    while (dataSource.HasData())
                    {
                        // ----------------prepare to send config data---------------------
                        // send "1" indicate prepare to send data
                        sendbuffer = new byte[]
                        {
                            0x31,
                            0xCE
                        };
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send addr and checksum---------------------
                        addrLowHigh[0] = (byte)(address & 0xFF);
                        addrLowHigh[1] = (byte)((address & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((address & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((address & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                            addrLowHigh[0],
                            addrLowHigh[1],
                            addrLowHigh[2],
                            addrLowHigh[3],
                            addrCheckSum
                        };

                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // ----------------send data and checksum---------------------
                        List<byte> dataBuffer = new List<byte>();

                        byte[] chunkBuffer = dataSource.GetData((uint)chunkSize);

                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);

                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        address += (uint)(chunkBuffer.Length);
                    }
                }

                // exit
                sendbuffer = new byte[]
                {
                        0x99,
                        0x66
                };
                // Only an acknowledged 0x99 counts as success; any earlier return skips this exit
                // command.
                ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                if (ack != (byte)Responses.ACK)
                {
                    PrintMesg("Exit Download Mode - No ACK");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                PrintMesg("Program User Date Ok.");
                StopProgressBar(100);
                // Program user data flow end
            }
            catch (System.Exception ex)
            {
                // Exceptions, such as bad random code text, end the run here; the message is added
                // after the lines already printed.
                PrintMesg("Exception occurred when downloading. Details: " + ex.Message);
                StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            finally
            {
                // Always sets the receive threshold to 1, the read timeout to 5000 and the filter
                // flag off, whichever path ended the run, before releasing the lock.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 1;
                SerialPortClass.currentPort.ReadTimeout = 5000;
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = false;
                }
                // Released after the port settings are restored, so the next job starts from the
                // same port state.
                Monitor.Exit(SerialPortClass.downloadLocker);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }
        #endregion

        #region update firmware
        /// <summary>
        /// Needs only a named, open port, not a hex selection, then starts the firmware worker.
        /// </summary>
        private void UpdateFirmware_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PrintMesg(string.Empty);
            if (string.IsNullOrEmpty(SPC1169PlatformSerialShareParam.CurrentSerialPortName))
            {
                PrintMesg("Please select a valid serial port!");
                return;
            }
            if (MainWindow.deviceManager.IsDeviceOpen(SPC1169PlatformSerialShareParam.CurrentSerialPortName) == false)
            {
                PrintMesg("Please connect the serial port[" + SPC1169PlatformSerialShareParam.CurrentSerialPortName + "]!");
                return;
            }

            UpdateFirmwareProcThread = new Thread(UpdateFirmware);
            UpdateFirmwareProcThread.Start();
        }

        private void UpdateFirmware_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Erases the tool firmware, then programs section 1 at 0x10000000 and section 2 at
        /// 0x10010000 from SPC1169PlatformBinData. Each step's success is judged by exact
        /// comparison of its returned text, and any other text counts as failure.
        /// </summary>
        private void UpdateFirmware()
        {
            string retStr = string.Empty;

            ViewModel.NoProgressIsOnTheWay = false;
            // Shares downloadLocker with both download paths, so a firmware update and a user data
            // write never overlap.
            if (Monitor.TryEnter(SerialPortClass.downloadLocker) == false)
            {
                PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            StartProgressBar();
            PrintMesg("Erase Firmware ...");
            retStr = FirmwareErase.FirmwareEraseProcess();
            PrintMesg(retStr);
            // Example: if the erase returns any other text, update_ok is false, both sections are
            // skipped and the bar ends at 10.
            bool update_ok = (retStr == "Firmware Erase Ok.");

            // A missing section is skipped silently, and each step's result text is printed as
            // returned; a failed step stops the steps after it.
            if (update_ok && SPC1169PlatformBinData.FirmwareDataOfSPC1169PlatformSection1 != null)
            {
                PrintMesg("Program Firmware Section1 ...");
                // Section 1 goes to 0x10000000, the same base as the user code range above.
                retStr = FirmwareProgramSPC1169Platform.FirmwareUpdateProcess(0x10000000, SPC1169PlatformBinData.FirmwareDataOfSPC1169PlatformSection1);
                PrintMesg(retStr);
                update_ok = (retStr == "Firmware Program Ok.");
            }

            if (update_ok && SPC1169PlatformBinData.FirmwareDataOfSPC1169PlatformSection2 != null)
            {
                PrintMesg("Program Firmware Section2 ...");
                // Section 2 runs only if section 1 was skipped or returned the success text.
                retStr = FirmwareProgramSPC1169Platform.FirmwareUpdateProcess(0x10010000, SPC1169PlatformBinData.FirmwareDataOfSPC1169PlatformSection2);
                PrintMesg(retStr);
                update_ok = (retStr == "Firmware Program Ok.");
            }
            // A good erase with both sections null still ends at 100.
            StopProgressBar(update_ok ? 100 : 10);
            Monitor.Exit(SerialPortClass.downloadLocker);
            ViewModel.NoProgressIsOnTheWay = true;
        }
        #endregion

        #region erase flash
        private void EraseFlash_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Starts the erase worker on a new thread; this handler makes no port checks of its
            // own.
            EraseProcessThread = new Thread(EraseUserCodeRegion);
            EraseProcessThread.Start();
        }

        private void EraseFlash_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Works in two passes. First 0x61 reads project information from the tool and 0x99 leaves
        /// the mode. After the user picks projects in a dialog, the mode is entered again and each
        /// chosen address is erased with 0x45 plus a checked address frame. Cancel or an empty pick
        /// ends at 0 with nothing erased.
        /// </summary>
        private void EraseUserCodeRegion()
        {
            List<UInt32> SelectedAddr = new List<UInt32>();
            List<byte> projInfoList = new List<byte>();
            byte[] sendbuffer = null;
            byte ack = 0;
            byte[] addrLowHigh = new byte[4];
            FunctionStatus.FuncStatus status = FunctionStatus.FuncStatus.ERROR;
            bool? dialogResult = false;

            PrintMesg(string.Empty);

            ViewModel.NoProgressIsOnTheWay = false;
            StartProgressBar();
            try
            {
                // The first pass needs download mode only to read the project list.
                status = Progress.EnterDownloadMode();
                if (status == FunctionStatus.FuncStatus.ERROR)
                {
                    PrintMesg("Enter download mode error.");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // Get project Information
                sendbuffer = new byte[]
                {
                        0x61,
                        0x9E
                };
                // This Dispatch overload takes projInfoList by reference, and that list is what
                // the dialog below receives.
                ack = SerialPortClass.Dispatch(sendbuffer, ref projInfoList, 5000);
                if (ack != (byte)Responses.ACK)
                {
                    PrintMesg("Get project information - 0x61 No ACK");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                // prepare exit
                sendbuffer = new byte[]
                {
                        0x99,
                        0x66
                };
                // The mode is left before the dialog opens, so the tool is not held in download
                // mode while the user chooses.
                ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                if (ack != (byte)Responses.ACK)
                {
                    PrintMesg("Exit - 0x99 No ACK");
                    StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                // Cleared so that only addresses picked in this dialog are erased.
                SelectedAddr.Clear();

                // The dialog is a window, so it is built and shown on the UI thread. Invoke blocks
                // this worker until it closes, so dialogResult and SelectedAddr are read only
                // after the choice.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProjectEraseSelect projEraseSelect = new ProjectEraseSelect(projInfoList, ref SelectedAddr);
                    projEraseSelect.Height = 620;
                    projEraseSelect.Width = 600;
                    dialogResult = projEraseSelect.ShowDialog();
                });

                // Both a confirmed dialog and at least one address are needed; a confirm with an
                // empty list is treated as no selection.
                if (dialogResult == true && SelectedAddr.Count() != 0)
                {
                    PrintMesg("Start erase user code region ...");

                    // The mode is entered again because it was left before the dialog.
                    status = Progress.EnterDownloadMode();
                    if (status == FunctionStatus.FuncStatus.ERROR)
                    {
                        PrintMesg("Enter download mode error.");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    // Erase project
                    foreach (uint addr in SelectedAddr)
                    {
                        sendbuffer = new byte[]
                        {
                                0x45,
                                0xBA
                        };
                        // Each address gets its own 0x45 command, and the first refusal stops the
                        // loop, so earlier addresses stay erased.
                        ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("Erase project region - 0x45 No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                        // Same lowest-byte-first address layout and checksum as the write frames.
                        addrLowHigh[0] = (byte)(addr & 0xFF);
                        addrLowHigh[1] = (byte)((addr & 0xFF00) >> 8);
                        addrLowHigh[2] = (byte)((addr & 0xFF0000) >> 16);
                        addrLowHigh[3] = (byte)((addr & 0xFF000000) >> 24);

                        byte addrCheckSum = DataStructure.CalculateChecksum(addrLowHigh);
                        sendbuffer = new byte[]
                        {
                                addrLowHigh[0],
                                addrLowHigh[1],
                                addrLowHigh[2],
                                addrLowHigh[3],
                                addrCheckSum
                        };
                        // The erase address frame waits up to 15000, much longer than any write
                        // frame.
                        ack = SerialPortClass.Dispatch(sendbuffer, 15000);
                        if (ack != (byte)Responses.ACK)
                        {
                            PrintMesg("Erase project region - send addr No ACK");
                            StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                    }
                    // prepare exit
                    sendbuffer = new byte[]
                    {
                            0x99,
                            0x66
                    };
                    ack = SerialPortClass.Dispatch(sendbuffer, 2000);
                    if (ack != (byte)Responses.ACK)
                    {
                        PrintMesg("Exit - 0x99 No ACK");
                        StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }
                    PrintMesg("Erase user code region success.");
                    StopProgressBar(100);
                }
                else
                {
                    // Cancel or an empty pick sends nothing more and leaves the bar at 0.
                    PrintMesg("No user code region selected.");
                    StopProgressBar(0);
                }
                ViewModel.NoProgressIsOnTheWay = true;
            }
            catch (System.Exception ex)
            {
                PrintMesg("Error details: " + ex.Message);
                StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
        }


        #endregion

        #region check target data and calculate CRC
        /// <summary>
        /// Starts the CRC check worker on a new thread.
        /// </summary>
        private void CheckTarDataCRC_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CheckTarDataCRCProcessThread = new Thread(CheckTargetChipDataCRC);
            CheckTarDataCRCProcessThread.Start();
        }

        private void CheckTarDataCRC_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Shows the CRCCompare dialog for SPC1169 on the UI thread and waits for it to close. The
        /// bar then reads 100 no matter what the dialog did; this method sends nothing over the
        /// port itself.
        /// </summary>
        private void CheckTargetChipDataCRC()
        {
            PrintMesg(string.Empty);

            ViewModel.NoProgressIsOnTheWay = false;
            StartProgressBar();
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CRCCompare crcCompare = new CRCCompare("SPC1169");
                    crcCompare.Height = 280;
                    crcCompare.Width = 600;
                    crcCompare.ShowDialog();
                });

                // Reached only after the dialog has closed, since Invoke blocks until then.
                StopProgressBar(100);
                ViewModel.NoProgressIsOnTheWay = true;
            }
            catch (System.Exception ex)
            {
                // Only an exception while building or showing the dialog ends here, setting the
                // bar to 10.
                PrintMesg("Error details: " + ex.Message);
                StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
        }

        #endregion

    }
}
