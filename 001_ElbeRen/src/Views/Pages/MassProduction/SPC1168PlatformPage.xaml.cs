/*
 * Runs a WPF page that drives a programming tool over one shared serial port: it opens and closes
 * the port, loads a HEX file into static buffers, and runs program, direct-download,
 * firmware-update, erase and CRC-check jobs. Command handlers run on the UI thread, check the port
 * and file state, then start a worker thread. The download and firmware workers exclude each other
 * with Monitor.TryEnter on SerialPortClass.downloadLocker. All workers report through PrintMesg,
 * the progress bar and ViewModel.NoProgressIsOnTheWay. SelectUserData_Executed must succeed before
 * either download job will start, because it fills ConfigData, OTPData and AdditionalDatas and
 * sets ViewModel.UserDataSelected. Both download jobs send their records in chunks of at most 256
 * bytes, each through the same ACKed exchange of command, checksummed address and length-prefixed
 * checksummed data.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ElbeRen.SerialPort;
using ElbeRen.FileParse;
using ElbeRen.FuncStatus;
using ElbeRen.GenDataStruct;
using ElbeRen.Boot;
using ElbeRen.Firmware;
using ElbeRen.ViewModels.Pages.MassProduction;
using ElbeRen.Views.Windows;
using Microsoft.Win32;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// SPC1168PlatformPage.xaml 的交互逻辑
    /// </summary>
    public partial class SPC1168PlatformPage : INavigableView<SPC1168PlatformViewModel>
    {
        /// <summary>
        /// Bindings reach this through DataContext = this. The worker threads also write its
        /// PrintInfoContent, UserDataSelected, NoProgressIsOnTheWay and flyout properties directly.
        /// </summary>
        public SPC1168PlatformViewModel ViewModel { get; }

        #region serial port command

        /// <summary>
        /// These two routed commands are static, and the constructor binds them to
        /// OpenSerialPort_Executed and SerialPortSetting_Executed.
        /// </summary>
        public static RoutedCommand SPC1168PlatformSerialPortCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformSerialPortSettingCommand = new RoutedCommand();


        /// <summary>
        /// Set once in the constructor. OpenSerialPort_Executed and HandleUsbUnplugged update its
        /// port name, toggle state and enable flags. Every job handler checks its
        /// CurrentSerialPortName before starting a worker.
        /// </summary>
        public ShareParam SPC1168PlatformSerialShareParam { get; }

        #endregion

        #region private members

        /// <summary>
        /// These buffers are static, so they are shared by every instance of the page and survive
        /// until the next file selection clears them. ProjectName holds the selected file name,
        /// extension included.
        /// </summary>
        private static string ProjectName = string.Empty;
        /// <summary>
        /// The limit is counted in UTF-8 bytes, not characters. It rejects longer file names at
        /// selection time, and it also sets the zero-padding width of the project-info record, so
        /// the name field always takes exactly 20 bytes.
        /// </summary>
        private static uint MaxProjectNameLenByte = 20;
        private static byte[] FlashData = null;
        private static byte[] DownloadData = null;
        private static byte[] ConfigData = null;
        private static byte[] OTPData = null;
        private static byte[] UserOTPData = null;
        /// <summary>
        /// This list holds the blocks whose start address lies in 0x10000000..0x10080000, each
        /// padded to a multiple of 4 bytes. Both download workers read it. Selection replaces it
        /// with a fresh list before sorting a new file.
        /// </summary>
        private static List<DataBlock> AdditionalDatas = new List<DataBlock>();
        /// <summary>
        /// This receives the parsed HEX blocks as the out argument of
        /// FlashFile.ExtractBlockDataFromHexFile. Unlike the buffers above, it is per instance.
        /// </summary>
        IList<DataBlock> HexDataBlocks = null;

        #endregion

        #region thread members

        /// <summary>
        /// Each field keeps the last thread started for its action. A new click overwrites the
        /// reference, and any earlier thread runs on regardless.
        /// </summary>
        private System.Threading.Thread DownloadUserDataProcThread = null;
        private System.Threading.Thread OnLineDownloadUserDataProcThread = null;
        private System.Threading.Thread UpdateFirmwareProcThread = null;
        private System.Threading.Thread EraseProcessThread = null;
        private System.Threading.Thread CheckTarDataCRCProcessThread = null;

        #endregion

        #region user data command

        /// <summary>
        /// These are the user-data and tool commands. The constructor binds each one to a matching
        /// Executed/CanExecute pair.
        /// </summary>
        public static RoutedCommand SPC1168PlatformDataSelectCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformOnLineDownloadCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformDataSecuritySettingCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformProgramCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformUpdateFirmwareCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformEraseFlashCommand = new RoutedCommand();
        public static RoutedCommand SPC1168PlatformCheckTarDataCRCCommand = new RoutedCommand();

        #endregion

        /// <summary>
        /// Order matters here: the dependencies are stored and DataContext is set, then the XAML is
        /// loaded, then all nine commands are bound, and finally the page subscribes to the main
        /// window's USB-unplug event.
        /// </summary>
        public SPC1168PlatformPage(SPC1168PlatformViewModel viewModel, ShareParam serialShare)
        {
            this.ViewModel = viewModel;
            this.SPC1168PlatformSerialShareParam = serialShare;

            // With the page itself as DataContext, binding paths go through the ViewModel and
            // SPC1168PlatformSerialShareParam properties.
            this.DataContext = this;

            InitializeComponent();

            // Every CanExecute handler in this page sets true, so the commands are never disabled
            // by routing. Each job handler or worker does its own checks instead.
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformSerialPortCommand, OpenSerialPort_Executed, OpenSerialPort_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformSerialPortSettingCommand, SerialPortSetting_Executed, SerialPortSetting_Enabled));

            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformDataSelectCommand, SelectUserData_Executed, SelectUserData_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformOnLineDownloadCommand, OnLineDownloadUserData_Executed, OnLineDownloadUserData_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformDataSecuritySettingCommand, UserDataSecuritySetting_Executed, UserDataSecuritySetting_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformProgramCommand, ProgramUserData_Executed, ProgramUserData_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformUpdateFirmwareCommand, UpdateFirmware_Executed, UpdateFirmware_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformEraseFlashCommand, EraseFlash_Executed, EraseFlash_Enabled));
            this.CommandBindings.Add(new CommandBinding(SPC1168PlatformCheckTarDataCRCCommand, CheckTarDataCRC_Executed, CheckTarDataCRC_Enabled));

            (Application.Current.MainWindow as MainWindow).SerialUSBUnplugged += HandleUsbUnplugged;
        }

        #region utility function

        /// <summary>
        /// Success sets the background green, Error red and Informational blue. Any other severity
        /// keeps whatever colour was set last. Only file selection uses this flyout; the jobs
        /// report through PrintMesg.
        /// </summary>
        void SetFlyoutContent(InfoBarSeverity level, string content)
        {
            /* Set Background Color */
            if (level == InfoBarSeverity.Success)
            {
                ViewModel.FlyoutBackgroundColor = Brushes.Green;
            }
            else if (level == InfoBarSeverity.Error)
            {
                ViewModel.FlyoutBackgroundColor = Brushes.Red;
            }
            else if (level == InfoBarSeverity.Informational)
            {
                ViewModel.FlyoutBackgroundColor = Brushes.Blue;
            }

            ViewModel.IsUserDataFileSelectFlyoutOpen = true;
            ViewModel.UserDataFileSelectFlyoutContent = content;
        }

        /// <summary>
        /// A null or empty message clears the log; any other text is appended with a trailing
        /// newline. Each job begins with PrintMesg(string.Empty), so the log only shows the current
        /// job. Worker threads call this too, writing the view-model property directly.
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
        /// The progress bar is a control, so workers reach it through Dispatcher.Invoke. The call
        /// blocks until the UI thread has reset the value to 0 and switched to indeterminate mode.
        /// </summary>
        private void StartProgressBar()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SPC1168PlatformProgressBar.Value = 0.0;
                SPC1168PlatformProgressBar.IsIndeterminate = true;
            });
        }

        /// <summary>
        /// The jobs pass 100 on success, 10 on any failure, and 0 when the erase dialog returns no
        /// selection.
        /// </summary>
        private void StopProgressBar(int val)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SPC1168PlatformProgressBar.IsIndeterminate = false;
                SPC1168PlatformProgressBar.Value = val;
            });
        }

        /// <summary>
        /// Raised by the main window when the USB serial device goes away. Only the shared toggle
        /// state is reset to the closed look (unchecked, status "Open"); the port object and the
        /// device manager are not touched here.
        /// </summary>
        private void HandleUsbUnplugged()
        {
            this.SPC1168PlatformSerialShareParam.SerialPortIsChecked = false;
            this.SPC1168PlatformSerialShareParam.SerialPortStatus = "Open";
        }

        #endregion

        #region serial port bar

        /// <summary>
        /// Toggles the shared SerialPortClass.currentPort. Whether it opens or closes depends on
        /// what the device manager reports for the name typed or chosen in
        /// SPC1168PlatformSerialPortName.
        /// </summary>
        private void OpenSerialPort_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // prevent NO-device selected, but open 
            if (MainWindow.deviceManager.DeviceCount == 0)
            {
                this.SPC1168PlatformSerialPortOpenClose.IsChecked = false;
                return;
            }

            // The device manager must recognise the name. Otherwise the toggle is unchecked and
            // nothing else changes.
            string comName = SPC1168PlatformSerialPortName.Text;
            if (!MainWindow.deviceManager.IsDeviceValid(comName))
            {
                this.SPC1168PlatformSerialPortOpenClose.IsChecked = false;
                return;
            }

            // In the open branch, the single shared port gets this name and every line setting
            // from SerialPortClass.serialGlobalSetting before Open is called. Settings changed
            // later only take effect at the next open.
            if (!MainWindow.deviceManager.IsDeviceOpen(comName)) // if COM port closed
            {
                try
                {
                    SerialPortClass.currentPort.PortName = comName;
                    SerialPortClass.currentPort.BaudRate = SerialPortClass.serialGlobalSetting.baudRate;
                    SerialPortClass.currentPort.DataBits = SerialPortClass.serialGlobalSetting.dataBits;
                    SerialPortClass.currentPort.Parity = SerialPortClass.serialGlobalSetting.parity;
                    SerialPortClass.currentPort.StopBits = SerialPortClass.serialGlobalSetting.stopBits;

                    // Open can throw, for example when the port is already in use. The catch then
                    // puts every shared flag back into the closed state and clears
                    // CurrentSerialPortName, so no job can start.
                    SerialPortClass.currentPort.Open();

                    // The device is registered as Open, so IsDeviceOpen answers true for the job
                    // handlers. CurrentDeviceName points at it.
                    MainWindow.deviceManager.CurrentDeviceName = comName;
                    MainWindow.deviceManager.AddDevice(comName, DeviceStatus.Open);

                    this.SPC1168PlatformSerialShareParam.CurrentSerialPortName = comName;
                    // Port selection and settings are disabled while the port is open.
                    // SerialPortStatus holds "Close" while open and "Open" while closed.
                    this.SPC1168PlatformSerialShareParam.SerialPortSelectEnabled = false;
                    this.SPC1168PlatformSerialShareParam.SerialPortSettingEnabled = false;
                    this.SPC1168PlatformSerialShareParam.SerialPortIsChecked = true;
                    this.SPC1168PlatformSerialShareParam.SerialPortStatus = "Close";

                    this.SPC1168PlatformSerialPortOpenClose.IsChecked = true;
                }
                catch (Exception)
                {
                    this.SPC1168PlatformSerialShareParam.SerialPortSelectEnabled = true;
                    this.SPC1168PlatformSerialShareParam.SerialPortSettingEnabled = true;
                    this.SPC1168PlatformSerialShareParam.SerialPortIsChecked = false;
                    this.SPC1168PlatformSerialShareParam.SerialPortStatus = "Open";
                    this.SPC1168PlatformSerialShareParam.CurrentSerialPortName = string.Empty;

                    this.SPC1168PlatformSerialPortOpenClose.IsChecked = false;
                }
            }
            else
            {
                // In the close branch, the port is closed and the device recorded as Close. After
                // that, IsDeviceOpen fails and every download, firmware and erase precondition
                // that checks it refuses to run.
                SerialPortClass.currentPort.Close();

                MainWindow.deviceManager.AddDevice(comName, DeviceStatus.Close);

                // Clearing CurrentSerialPortName makes the job handlers stop at their first check,
                // "Please select a valid serial port!".
                this.SPC1168PlatformSerialShareParam.CurrentSerialPortName = string.Empty;
                this.SPC1168PlatformSerialShareParam.SerialPortSelectEnabled = true;
                this.SPC1168PlatformSerialShareParam.SerialPortSettingEnabled = true;
                this.SPC1168PlatformSerialShareParam.SerialPortIsChecked = false;
                this.SPC1168PlatformSerialShareParam.SerialPortStatus = "Open";

                this.SPC1168PlatformSerialPortOpenClose.IsChecked = false;
            }
        }

        private void OpenSerialPort_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Shows the settings dialog modally at 400 by 200. The values used at the next open come
        /// from SerialPortClass.serialGlobalSetting.
        /// </summary>
        private void SerialPortSetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var serialSettingPage = new SerialPortSetting()
            {
                Width = 400,
                Height = 200
            };

            serialSettingPage.ShowDialog();
        }

        private void SerialPortSetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #endregion

        #region get checksum

        /// <summary>
        /// Builds a 16-bit checksum over the blocks whose start address is in one of two windows:
        /// 0x10000000 up to, but not including, 0x10020000, or 0x11002000 up to 0x11005000. Blocks
        /// outside both windows are skipped. The sum is kept in 16 bits by folding the carry back
        /// in, and the result is its complement.
        /// </summary>
        private UInt16 GetChecksum16(IList<DataBlock> dataBlocks)
        {
            UInt32 Checksum = 0;

            foreach (DataBlock dataBlock in dataBlocks)
            {
                // Only the start address is tested. For example, a block at 0x10030000 is skipped,
                // while one at 0x11004000 is counted even if its data runs past 0x11005000.
                if ((dataBlock.Address >= 0x10000000 && (dataBlock.Address < 0x10020000 || dataBlock.Address >= 0x11002000)) && (dataBlock.Address < 0x11005000))
                {
                    UInt32 count = dataBlock.DataSize;

                    // Bytes are taken in pairs as little-endian words, low byte first. Bytes
                    // 0x34,0x12 give 0x1234.
                    for (int i = 0; i < (count / 2); i++)
                    {
                        UInt32 tmp = dataBlock.Data[(i * 2 + 1)];
                        tmp = tmp << 8;
                        tmp += (dataBlock.Data[i * 2]);

                        Checksum += tmp;
                        // A sum above 0xFFFF has 0xFFFF subtracted, which folds the carry into the
                        // low bits. For example, 0xFFF0 + 0x0020 = 0x10010 becomes 0x0011.
                        if (Checksum > 0xFFFF)
                            Checksum -= 0xFFFF;
                    }

                    // An odd last byte is added as a word whose high byte is 0xFF. A final 0x7A
                    // adds 0xFF7A.
                    if ((count % 2) != 0)
                    {
                        Checksum += dataBlock.Data[count - 1];

                        Checksum += 0xFF00;
                        if (Checksum > 0xFFFF)
                            Checksum -= 0xFFFF;
                    }
                }
            }

            // The complement is masked to 16 bits. A running sum of 0x0011 returns 0xFFEE, and an
            // empty list (sum 0) returns 0xFFFF.
            Checksum = (~Checksum) & 0xFFFF;

            return (UInt16)Checksum;
        }

        #endregion

        #region user data bar

        /// <summary>
        /// Loads the chosen HEX file and sorts its blocks by start address into ConfigData, OTPData
        /// and AdditionalDatas. UserDataSelected becomes true only when every block lands in one of
        /// these, and both download jobs refuse to run without it.
        /// </summary>
        private void SelectUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Hex Files (*.hex)|*.hex;*.HEX";

            // The name-length check below runs before the dialog result is looked at. On cancel,
            // FileName is empty, counts as 0 bytes, passes the check, and falls through to the "No
            // file selected!" branch.
            var openRst = openFileDialog.ShowDialog();

            // 文件名长度超过限制
            if (Encoding.UTF8.GetByteCount(Path.GetFileName(openFileDialog.FileName)) > MaxProjectNameLenByte)
            {
                // A name over 20 UTF-8 bytes (for example a 25-byte name) clears the label and
                // returns. The previously loaded buffers and UserDataSelected are left unchanged.
                SPC1168PlatformUserDataFilePath.Content = string.Empty;
                SetFlyoutContent(InfoBarSeverity.Error, "File name length can not bigger than " + MaxProjectNameLenByte.ToString() + " bytes.");
                return;
            }
            // 文件名合法
            else
            {
                if (openRst == true)
                {
                    string filePath = openFileDialog.FileName;

                    CptResult cptRst = new CptResult();

                    // Set again only once every block of the new file has been taken.
                    ViewModel.UserDataSelected = false;
                    // The path is shown before parsing. Each parse failure below clears it again.
                    SPC1168PlatformUserDataFilePath.Content = filePath;

                    // A reported error and a null block list are handled the same way. Either
                    // returns before the old buffers are cleared, while UserDataSelected stays
                    // false from the line above.
                    cptRst = FlashFile.ExtractBlockDataFromHexFile(filePath, out HexDataBlocks);
                    if (cptRst.ErrorOccurred)
                    {
                        SPC1168PlatformUserDataFilePath.Content = string.Empty;
                        SetFlyoutContent(InfoBarSeverity.Error, "Extract Hex file error.");
                        return;
                    }
                    if (HexDataBlocks == null)
                    {
                        SPC1168PlatformUserDataFilePath.Content = string.Empty;
                        SetFlyoutContent(InfoBarSeverity.Error, "Extract Hex file error.");
                        return;
                    }

                    // All previous buffers are dropped before sorting the new file, so no block
                    // from an earlier file can be mixed into this one.
                    FlashData = null;
                    DownloadData = null;
                    ConfigData = null;
                    OTPData = null;
                    UserOTPData = null;
                    ProjectName = string.Empty;
                    AdditionalDatas = new List<DataBlock>();

                    ProjectName = Path.GetFileName(filePath);

                    // Blocks are checked in the order the parser returns them. The first block
                    // that breaks a rule returns with an error; any blocks already stored stay in
                    // the buffers, but UserDataSelected stays false, so neither download job will
                    // send them.
                    foreach (DataBlock dataBlock in HexDataBlocks)
                    {
                        // config words
                        if (dataBlock.Address >= 0x11000600 && dataBlock.Address < 0x11000800)
                        {
                            // A block starting anywhere else inside 0x11000600..0x11000800 is
                            // rejected. If several blocks start exactly at 0x11000600, the last
                            // one replaces ConfigData.
                            if (dataBlock.Address != 0x11000600)
                            {
                                SetFlyoutContent(InfoBarSeverity.Error, "Configuration Words should be a Data Block with start address at 0x11000600!");
                                return;
                            }
                            // Unlike OTP and raw data, configuration words are not padded. A size
                            // of 10 bytes is an error, not a 12-byte record.
                            if (dataBlock.DataSize % 4 != 0)
                            {
                                SetFlyoutContent(InfoBarSeverity.Error, "Configuration Words[0x" + dataBlock.Address.ToString("X8") + "] Size is not 4-byte aligned!");
                                return;
                            }
                            else
                            {
                                ConfigData = dataBlock.Data;
                            }
                        }
                        // otp data
                        else if (dataBlock.Address >= 0x11000400 && dataBlock.Address < 0x11000600)
                        {
                            // A block starting anywhere else inside 0x11000400..0x11000600 is
                            // rejected. If several blocks start exactly at 0x11000400, the last
                            // one wins.
                            if (dataBlock.Address != 0x11000400)
                            {
                                SetFlyoutContent(InfoBarSeverity.Error, "OTP data should be a Data Block with start address at 0x11000400!");
                                return;
                            }
                            if (dataBlock.DataSize % 4 != 0)
                            {
                                // The size is rounded up to the next multiple of 4 and the gap is
                                // filled with 0xFF. For example, 10 bytes gives 10 + 4 - 2 = 12,
                                // with bytes 10 and 11 set to 0xFF.
                                UInt32 dataSize = dataBlock.DataSize + 4 - (dataBlock.DataSize % 4);
                                OTPData = new byte[dataSize];
                                for (int index = 0; index < dataBlock.DataSize; index++)
                                {
                                    OTPData[index] = dataBlock.Data[index];
                                }
                                for (int index = (int)dataBlock.DataSize; index < dataSize; index++)
                                {
                                    OTPData[index] = 0xFF;
                                }
                            }
                            else
                            {
                                OTPData = dataBlock.Data;
                            }
                        }
                        // additional data
                        else if (dataBlock.Address >= 0x10000000 && dataBlock.Address < 0x10080000)
                        {
                            // Raw data may start anywhere in 0x10000000..0x10080000, and any
                            // number of such blocks is kept, in file order.
                            if (dataBlock.DataSize % 4 != 0)
                            {
                                UInt32 dataSize = dataBlock.DataSize + 4 - (dataBlock.DataSize % 4);
                                byte[] data = new byte[dataSize];
                                for (int index = 0; index < dataBlock.DataSize; index++)
                                {
                                    data[index] = dataBlock.Data[index];
                                }
                                for (int index = (int)dataBlock.DataSize; index < dataSize; index++)
                                {
                                    data[index] = 0xFF;
                                }
                                // The padded copy goes into a new DataBlock at the same start
                                // address, so the block in HexDataBlocks keeps its original
                                // length.
                                DataBlock tmpBlock = new DataBlock();
                                tmpBlock.Add(data);
                                tmpBlock.Address = dataBlock.Address;
                                AdditionalDatas.Add(tmpBlock);
                            }
                            else
                            {
                                // Blocks that are already aligned are added as the same DataBlock
                                // object the parser returned.
                                AdditionalDatas.Add(dataBlock);
                            }
                        }
                        else
                        {
                            // Any start address outside the three ranges fails the whole file, for
                            // example a block at 0x08000000.
                            SetFlyoutContent(InfoBarSeverity.Error, "Invalid data start address - 0x" + dataBlock.Address.ToString("X8") + "!");
                            return;
                        }
                    }
                    ViewModel.UserDataSelected = true;
                }
                else
                {
                    // Reached only on cancel or a closed dialog. The buffers and UserDataSelected
                    // keep their previous values.
                    SPC1168PlatformUserDataFilePath.Content = string.Empty;
                    SetFlyoutContent(InfoBarSeverity.Error, "No file selected!");
                }
            }
        }

        private void SelectUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Runs on the UI thread. It checks that a port name is set, that the device is open and
        /// that a file has been accepted, then moves the whole transfer onto a worker thread.
        /// </summary>
        private void ProgramUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // print nothing
                this.PrintMesg(string.Empty);

                // CurrentSerialPortName is set only by a successful open in
                // OpenSerialPort_Executed and is cleared on close or failure.
                if (string.IsNullOrEmpty(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
                {
                    this.PrintMesg("Please select a valid serial port!");
                    return;
                }
                if (!MainWindow.deviceManager.IsDeviceOpen(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
                {
                    this.PrintMesg("Please open the serial port[" + SPC1168PlatformSerialShareParam.CurrentSerialPortName + "]!");
                    return;
                }
                if (ViewModel.UserDataSelected == false)
                {
                    this.PrintMesg("Please select a User Date File!");
                    return;
                }

                // The worker is a foreground thread by default, so a transfer in progress keeps
                // the process alive until it returns.
                DownloadUserDataProcThread = new System.Threading.Thread(this.SPC1168PlatformDownloadUserDataProcess);
                DownloadUserDataProcThread.Start();
            }
            catch (Exception exc)
            {
                this.PrintMesg(exc.ToString());
            }
        }

        private void ProgramUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Sends the project record, every raw-data block, the data-info record, and the optional
        /// OTP, RND and configuration records to the tool in one download-mode session. The session
        /// is closed with 0x99 0x66. Any missing ACK stops the job at that point with a message
        /// naming the step.
        /// </summary>
        private void SPC1168PlatformDownloadUserDataProcess()
        {
            CptResult cptRst = new CptResult();

            ViewModel.NoProgressIsOnTheWay = false;
            // TryEnter does not wait, so a second job started while one holds the lock prints a
            // message and returns at once. This return comes before the try, so the finally block
            // never calls Exit on a lock that was not taken.
            if (!System.Threading.Monitor.TryEnter(SerialPortClass.downloadLocker))
            {
                this.PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }

            this.StartProgressBar();

            this.PrintMesg("Program user data ...");

            try
            {
                // The receive threshold and the filter flag change how the port's data-received
                // path behaves during the transfer. The filter flag is set under rcvEventLocker.
                // The finally block restores the threshold to 1 and the flag to false.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 32;
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = true;
                }

                // A file made only of configuration or OTP blocks has no raw data, so nothing is
                // sent. The return is inside the try, so the finally block still releases the
                // lock.
                if (AdditionalDatas.Count == 0)
                {
                    this.PrintMesg("No User Raw Data!");
                    this.StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }
                else
                {
                    UInt32 Crc32 = 0;

                    List<byte> projInfoByteList = new List<byte>();
                    // The project-info record is laid out as: the 4-byte value 0x000005FA in the
                    // machine's byte order, then the UTF-8 file name, then zero padding up to 20
                    // bytes, then a CRC32 over those 24 bytes.
                    projInfoByteList.AddRange(BitConverter.GetBytes((UInt32)0x000005FA));
                    projInfoByteList.AddRange(Encoding.UTF8.GetBytes(ProjectName).ToList());

                    // For "a.hex" (5 bytes), 15 zero bytes are added, giving 4 + 20 = 24 bytes.
                    // The CRC below brings the record to 28 bytes.
                    for (UInt32 i = 0; i < MaxProjectNameLenByte - Encoding.UTF8.GetBytes(ProjectName).Length; i++)
                    {
                        projInfoByteList.Add(0x00);
                    }

                    Crc32 = DataStructure.do_crc32(projInfoByteList.ToArray(), (UInt32)projInfoByteList.Count, 0xEDB88320);
                    projInfoByteList.AddRange(BitConverter.GetBytes(Crc32));

                    // DataStructure builds this record from all raw blocks. It is written later at
                    // 0x12000000.
                    List<byte> dataInfoByteList = DataStructure.GetDataInfoBytes(AdditionalDatas);

                    List<byte> configInfoByteList = null;
                    // The configuration record is laid out as: the 0x000005FA marker, the byte
                    // length, the words themselves, a CRC32 of the words, then a CRC32 of
                    // everything before it. For 16 bytes of words that is 4 + 4 + 16 + 4 = 28
                    // bytes, plus 4 for the final CRC = 32 bytes.
                    if (ConfigData != null)
                    {
                        configInfoByteList = new List<byte>();
                        configInfoByteList.AddRange(BitConverter.GetBytes((UInt32)0x000005FA));
                        configInfoByteList.AddRange(BitConverter.GetBytes((UInt32)ConfigData.Length));
                        configInfoByteList.AddRange(ConfigData);
                        Crc32 = DataStructure.do_crc32(ConfigData, (UInt32)ConfigData.Length, 0xEDB88320);
                        configInfoByteList.AddRange(BitConverter.GetBytes(Crc32));
                        Crc32 = DataStructure.do_crc32(configInfoByteList.ToArray(), (UInt32)configInfoByteList.Count, 0xEDB88320);
                        configInfoByteList.AddRange(BitConverter.GetBytes(Crc32));
                    }

                    // OTP
                    List<byte> otpInfoByteList = null;
                    // The OTP record is sent only when OTPData is non-null.
                    if (OTPData != null)
                    {
                        // DataStructure packs the padded OTP bytes into a record, which is written
                        // later at 0x13000000.
                        otpInfoByteList = DataStructure.GetOTPInfoBytes(OTPData);
                    }

                    // RND Code
                    List<byte> rndDataInfoByteList = null;
                    // The RND record is the 0x000005FA marker, the code, and a CRC32 over those 8
                    // bytes: 12 bytes in all.
                    if (ViewModel.IsRNDCodeProtectEn == true)
                    {
                        rndDataInfoByteList = new List<byte>();
                        rndDataInfoByteList.AddRange(BitConverter.GetBytes((UInt32)0x000005FA));
                        // The text is parsed as hexadecimal after trimming. Text that is not hex,
                        // or a value above 0xFFFFFFFF, throws here, before download mode is
                        // entered. The outer catch then reports it.
                        UInt32 rndCode = Convert.ToUInt32(ViewModel.RNDCodeContent.Trim(), 16);
                        rndDataInfoByteList.AddRange(BitConverter.GetBytes(rndCode));
                        Crc32 = DataStructure.do_crc32(rndDataInfoByteList.ToArray(), (UInt32)rndDataInfoByteList.Count, 0xEDB88320);
                        rndDataInfoByteList.AddRange(BitConverter.GetBytes(Crc32));
                    }

                    // These locals are reused by every section below. downloadAddr is reset at the
                    // start of each section.
                    UInt32 downloadAddr = 0x00000000;
                    byte[] downloadAddrData = new byte[4];
                    byte[] cmdData = new byte[4];
                    byte ack;
                    DataExtractor dataExtractor = new DataExtractor();
                    // No chunk is longer than pyldSz. Each chunk goes out with a length byte of
                    // Length - 1, so a full 256-byte chunk is sent as 255, and 256 is the largest
                    // length that byte can describe.
                    int pyldSz = 256;

                    #region Program Internal Flash

                    /* 准备阶段 */
                    {
                        // The driver's write buffer is grown when it is smaller than one payload.
                        // It is never shrunk.
                        if (pyldSz > SerialPortClass.currentPort.WriteBufferSize)
                        {
                            SerialPortClass.currentPort.WriteBufferSize = pyldSz;
                        }

                        // Stale bytes are flushed first so that the ACK read for each command
                        // below comes from that command.
                        SerialPortClass.FlushSerialPortBuffers();

                        // Every later step depends on the tool being in download mode. If this
                        // fails, nothing has been written yet.
                        FunctionStatus.FuncStatus funcStatus = Progress.EnterDownloadMode();
                        if (funcStatus == FunctionStatus.FuncStatus.ERROR)
                        {
                            this.PrintMesg("Enter download mode error.");
                            this.StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }

                        // The 0x51 0xAE command must be ACKed before any record is sent. A non-ACK
                        // is reported either as a volume read failure or as a full user code
                        // region.
                        cmdData = new byte[] { 0x51, 0xAE };
                        ack = SerialPortClass.Dispatch(cmdData, 2000);
                        if (ack != (byte)Responses.ACK)
                        {
                            this.PrintMesg("Get tool volume error or user code region is full");
                            this.StopProgressBar(10);
                            ViewModel.NoProgressIsOnTheWay = true;
                            return;
                        }
                    }

                    /* 发送工程信息 */
                    {
                        // The project record goes to address 0. With 28 bytes it fits in one
                        // chunk.
                        dataExtractor = new DataExtractor();
                        cptRst = dataExtractor.Add(projInfoByteList.ToArray());
                        if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                        downloadAddr = 0x00000000;
                        while (dataExtractor.HasData() == true)
                        {
                            // Each chunk uses three ACKed messages in this order: the 0x31 0xCE
                            // command, the address, then the data. A missing ACK at any of them
                            // ends the job.
                            cmdData = new byte[] { 0x31, 0xCE };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Project Info - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            // The address is split little-endian. 0x12000000 goes out as 00 00 00
                            // 12, followed by a checksum byte computed by
                            // DataStructure.CalculateChecksum over those four bytes.
                            downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                            downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                            downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                            downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                            byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                            cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Project Info - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                            List<byte> dataBuffer = new List<byte>();
                            // The data message is the length byte (Length - 1), the chunk, then a
                            // checksum taken over the length byte and the chunk together. A
                            // 28-byte chunk is sent as 0x1B, 28 bytes, checksum: 30 bytes in all.
                            byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                            dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                            dataBuffer.AddRange(chunkBuffer);
                            byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                            dataBuffer.Add(dataCheckSum);
                            // The data message waits up to 5000, longer than the command and
                            // address messages. A refusal at this point is reported as a project
                            // name that already exists on the tool.
                            ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Project Info - No ACK or the project has already existed in the tool, please Change the project name."); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            // The address advances by the bytes actually sent, so consecutive
                            // chunks land back to back.
                            downloadAddr += (UInt32)(chunkBuffer.Length);
                        }
                    }

                    /* 发送RAW DATA */
                    {
                        // Each raw block starts at its own HEX address. For example, a 600-byte
                        // block at 0x10000000 goes out as chunks at 0x10000000, 0x10000100 and
                        // 0x10000200, of 256, 256 and 88 bytes.
                        for (int iData = 0; iData < AdditionalDatas.Count; iData++)
                        {
                            dataExtractor = new DataExtractor();
                            cptRst = dataExtractor.Add(AdditionalDatas[iData].Data);
                            if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                            downloadAddr = AdditionalDatas[iData].Address;
                            while (dataExtractor.HasData() == true)
                            {
                                cmdData = new byte[] { 0x31, 0xCE };
                                ack = SerialPortClass.Dispatch(cmdData, 2000);
                                if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                                downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                                downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                                downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                                downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                                byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                                cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                                ack = SerialPortClass.Dispatch(cmdData, 2000);
                                if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                                List<byte> dataBuffer = new List<byte>();
                                byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                                dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                                dataBuffer.AddRange(chunkBuffer);
                                byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                                dataBuffer.Add(dataCheckSum);
                                // Raw-data chunks wait up to 2000 for their ACK. The record
                                // sections in this worker use 5000 for the same step, except RND,
                                // which uses 3000.
                                ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 2000);
                                if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                                downloadAddr += (UInt32)(chunkBuffer.Length);
                            }
                        }
                    }

                    /* DataSize DataCrc32 */
                    {
                        // The data-info record is sent only after all raw blocks, at the fixed
                        // address 0x12000000.
                        dataExtractor = new DataExtractor();
                        cptRst = dataExtractor.Add(dataInfoByteList.ToArray());
                        if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                        downloadAddr = 0x12000000;
                        while (dataExtractor.HasData() == true)
                        {
                            cmdData = new byte[] { 0x31, 0xCE };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Data Info - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                            downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                            downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                            downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                            byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                            cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Data Info - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                            List<byte> dataBuffer = new List<byte>();
                            byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                            dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                            dataBuffer.AddRange(chunkBuffer);
                            byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                            dataBuffer.Add(dataCheckSum);
                            ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Data Info - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddr += (UInt32)(chunkBuffer.Length);
                        }
                    }

                    /* OTP */
                    if (otpInfoByteList != null)
                    {
                        // The OTP record is written at 0x13000000.
                        dataExtractor = new DataExtractor();
                        cptRst = dataExtractor.Add(otpInfoByteList.ToArray());
                        if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                        downloadAddr = 0x13000000;
                        while (dataExtractor.HasData() == true)
                        {
                            cmdData = new byte[] { 0x31, 0xCE };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download OTP Info - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                            downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                            downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                            downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                            byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                            cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download OTP Info - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                            List<byte> dataBuffer = new List<byte>();
                            byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                            dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                            dataBuffer.AddRange(chunkBuffer);
                            byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                            dataBuffer.Add(dataCheckSum);
                            ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download OTP Info - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddr += (UInt32)(chunkBuffer.Length);
                        }
                    }

                    /* RND Code */
                    if (rndDataInfoByteList != null)
                    {
                        // The RND record is written at 0x13000F00. At 12 bytes, it always fits in
                        // a single chunk.
                        dataExtractor = new DataExtractor();
                        cptRst = dataExtractor.Add(rndDataInfoByteList.ToArray());
                        if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                        downloadAddr = 0x13000F00;
                        while (dataExtractor.HasData() == true)
                        {
                            cmdData = new byte[] { 0x31, 0xCE };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download RND Info - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                            downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                            downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                            downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                            byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                            cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download RND Info - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                            List<byte> dataBuffer = new List<byte>();
                            byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                            dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                            dataBuffer.AddRange(chunkBuffer);
                            byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                            dataBuffer.Add(dataCheckSum);
                            ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 3000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download RND Info - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddr += (UInt32)(chunkBuffer.Length);
                        }
                    }

                    /* Config Words */
                    if (configInfoByteList != null)
                    {
                        // The configuration record goes last, after OTP and RND, at 0x13000600.
                        dataExtractor = new DataExtractor();
                        cptRst = dataExtractor.Add(configInfoByteList.ToArray());
                        if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                        downloadAddr = 0x13000600;
                        while (dataExtractor.HasData() == true)
                        {
                            cmdData = new byte[] { 0x31, 0xCE };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Config Info - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                            downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                            downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                            downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                            byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                            cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                            ack = SerialPortClass.Dispatch(cmdData, 2000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Config Info - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                            List<byte> dataBuffer = new List<byte>();
                            byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                            dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                            dataBuffer.AddRange(chunkBuffer);
                            byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                            dataBuffer.Add(dataCheckSum);
                            ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                            if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Config Info - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                            downloadAddr += (UInt32)(chunkBuffer.Length);
                        }
                    }

                    /* 退出准备 */
                    {
                        // 0x99 0x66 closes the download-mode session. Success is printed only
                        // after this ACK, so a failure here reports an error even though every
                        // record was sent.
                        cmdData = new byte[] { 0x99, 0x66 };
                        ack = SerialPortClass.Dispatch(cmdData, 2000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Exit Download Mode - No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                    }

                    #endregion

                    this.PrintMesg("Program user data ok.");
                    this.StopProgressBar(100);
                }
            }
            catch (Exception exc)
            {
                // An exception at any step, such as a bad RND string or a serial I/O error, ends
                // the job with progress 10. The finally block still runs.
                this.PrintMesg("Exception occurred when downloading. Details: " + exc.Message);
                this.StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            finally
            {
                // This runs on every path after the lock was taken, early returns included. It
                // restores the port's receive threshold, sets the read timeout to 5000, clears the
                // filter flag, releases downloadLocker and clears the busy state.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 1;
                SerialPortClass.currentPort.ReadTimeout = 5000;
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = false;
                }

                System.Threading.Monitor.Exit(SerialPortClass.downloadLocker);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }

        /// <summary>
        /// Makes the same three checks as ProgramUserData_Executed (port name, open device,
        /// accepted file), then runs the direct download on a worker thread.
        /// </summary>
        private void OnLineDownloadUserData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // print nothing
                this.PrintMesg(string.Empty);

                if (string.IsNullOrEmpty(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
                {
                    this.PrintMesg("Please select a valid serial port!");
                    return;
                }
                if (!MainWindow.deviceManager.IsDeviceOpen(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
                {
                    this.PrintMesg("Please open the serial port[" + SPC1168PlatformSerialShareParam.CurrentSerialPortName + "]!");
                    return;
                }
                if (ViewModel.UserDataSelected == false)
                {
                    this.PrintMesg("Please select a User Date File!");
                    return;
                }

                OnLineDownloadUserDataProcThread = new System.Threading.Thread(this.SPC1168PlatformOnLineDownloadUserDataProcess);
                OnLineDownloadUserDataProcThread.Start();
            }
            catch (Exception exc)
            {
                this.PrintMesg(exc.ToString());
            }
        }

        private void OnLineDownloadUserData_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Sends only the raw-data blocks to the target chip in direct mode. It uses the same chunk
        /// exchange as the tool download, but sends no project, data-info, OTP, RND or
        /// configuration record, and no 0x51 0xAE check.
        /// </summary>
        private void SPC1168PlatformOnLineDownloadUserDataProcess()
        {
            DataExtractor dataExtractor = new DataExtractor();
            byte[] downloadAddrData = new byte[4];
            byte[] cmdData = new byte[4];
            byte ack;
            UInt32 downloadAddr = 0x00000000;

            CptResult cptRst = new CptResult();
            int pyldSz = 256;

            ViewModel.NoProgressIsOnTheWay = false;
            // Like the tool download, this fails immediately rather than waiting while another
            // download or firmware job holds the lock. The return comes before the try, so finally
            // does not release the lock.
            if (!System.Threading.Monitor.TryEnter(SerialPortClass.downloadLocker))
            {
                this.PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }

            this.StartProgressBar();

            this.PrintMesg("Program user data to target chip (by pass the tool) ...");

            try
            {
                // Direct mode is entered before the write buffer is sized and the buffers flushed,
                // the reverse of the order used by the tool download.
                FunctionStatus.FuncStatus funcStatus = Progress.EnterDirectMode();
                if (funcStatus == FunctionStatus.FuncStatus.ERROR)
                {
                    this.PrintMesg("Enter Direct Mode error.");
                    this.StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                if (pyldSz > SerialPortClass.currentPort.WriteBufferSize)
                {
                    SerialPortClass.currentPort.WriteBufferSize = pyldSz;
                }

                SerialPortClass.FlushSerialPortBuffers();

                #region Program Internal Flash

                // If AdditionalDatas is empty (for example, a file holding only configuration
                // words), the loop sends nothing, and the job still sends 0x99 0x66 and reports
                // success.
                for (int iData = 0; iData < AdditionalDatas.Count; iData++)
                {
                    dataExtractor = new DataExtractor();
                    cptRst = dataExtractor.Add(AdditionalDatas[iData].Data);
                    if (cptRst.ErrorOccurred == true) { this.PrintMesg("DataExtractor add data error!"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                    downloadAddr = AdditionalDatas[iData].Address;
                    while (dataExtractor.HasData() == true)
                    {
                        cmdData = new byte[] { 0x31, 0xCE };
                        ack = SerialPortClass.Dispatch(cmdData, 2000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - 0x31 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                        downloadAddrData[0] = (byte)((downloadAddr & 0x000000FF));
                        downloadAddrData[1] = (byte)((downloadAddr & 0x0000FF00) >> 8);
                        downloadAddrData[2] = (byte)((downloadAddr & 0x00FF0000) >> 16);
                        downloadAddrData[3] = (byte)((downloadAddr & 0xFF000000) >> 24);
                        byte downloadAddrCheckSum = DataStructure.CalculateChecksum(downloadAddrData);
                        cmdData = new byte[] { downloadAddrData[0], downloadAddrData[1], downloadAddrData[2], downloadAddrData[3], downloadAddrCheckSum };
                        ack = SerialPortClass.Dispatch(cmdData, 2000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }


                        List<byte> dataBuffer = new List<byte>();
                        byte[] chunkBuffer = dataExtractor.GetData((UInt32)pyldSz);
                        dataBuffer.Add((byte)(chunkBuffer.Length - 1));
                        dataBuffer.AddRange(chunkBuffer);
                        byte dataCheckSum = DataStructure.CalculateChecksum(dataBuffer.ToArray());
                        dataBuffer.Add(dataCheckSum);
                        // Data chunks here wait up to 5000 for their ACK; command and address
                        // messages wait 2000.
                        ack = SerialPortClass.Dispatch(dataBuffer.ToArray(), 5000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Download Raw Data - send data No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                        downloadAddr += (UInt32)(chunkBuffer.Length);
                    }
                }

                /* 退出准备 */
                {
                    // The same 0x99 0x66 exit closes the direct-mode session. Only its ACK leads
                    // to the success message.
                    cmdData = new byte[] { 0x99, 0x66 };
                    ack = SerialPortClass.Dispatch(cmdData, 2000);
                    if (ack != (byte)Responses.ACK) { this.PrintMesg("Exit Download Mode - No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                }

                #endregion

                this.PrintMesg("Program User Date Directly to Target Chip Ok.");
                this.StopProgressBar(100);
            }
            catch (Exception exc)
            {
                this.PrintMesg("Details: " + exc.Message);
                this.StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }
            finally
            {
                // Restores the same port settings, flag and lock as the tool download's finally
                // block, on every path after the lock was taken.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 1;
                SerialPortClass.currentPort.ReadTimeout = 5000;
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = false;
                }

                System.Threading.Monitor.Exit(SerialPortClass.downloadLocker);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }

        /// <summary>
        /// Opens the security settings dialog modally, passing the platform key "SPC1168_Platform".
        /// The page does not read anything back from it.
        /// </summary>
        private void UserDataSecuritySetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var securitySettingPage = new SecuritySetting("SPC1168_Platform")
            {
                Height = 620,
                Width = 600
            };

            securitySettingPage.ShowDialog();
        }

        private void UserDataSecuritySetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Only the serial port is checked here. No HEX file is needed, because the firmware images
        /// come from SPC1168PlatformBinData.
        /// </summary>
        private void UpdateFirmware_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PrintMesg(string.Empty);

            if (string.IsNullOrEmpty(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
            {
                this.PrintMesg("Please select a valid serial port!");
                return;
            }
            if (!MainWindow.deviceManager.IsDeviceOpen(SPC1168PlatformSerialShareParam.CurrentSerialPortName))
            {
                this.PrintMesg("Please connect the serial port[" + SPC1168PlatformSerialShareParam.CurrentSerialPortName + "]!");
                return;
            }

            UpdateFirmwareProcThread = new System.Threading.Thread(this.UpdateFirmware);
            UpdateFirmwareProcThread.Start();
        }

        private void UpdateFirmware_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Erases the tool firmware, then programs section 1 at 0x10000000 and section 2 at
        /// 0x10010000, each only if its data is non-null. Each step's returned text is printed, and
        /// a failed step stops the steps after it.
        /// </summary>
        void UpdateFirmware()
        {
            string retStr = string.Empty;

            ViewModel.NoProgressIsOnTheWay = false;
            // This shares downloadLocker with both download jobs, so a firmware update cannot
            // overlap a user-data transfer.
            if (!System.Threading.Monitor.TryEnter(SerialPortClass.downloadLocker))
            {
                this.PrintMesg("Please wait current downloading process complete!");
                ViewModel.NoProgressIsOnTheWay = true;
                return;
            }

            this.StartProgressBar();

            this.PrintMesg("Erase Firmware ...");
            retStr = FirmwareErase.FirmwareEraseProcess();
            this.PrintMesg(retStr);
            // Success is judged by exact string equality with the messages returned by the erase
            // and program calls. Any other text, even a reworded success message, counts as
            // failure and skips the later sections.
            bool updateOk = (retStr == "Firmware Erase Ok.");

            // A null section is skipped and updateOk carries over unchanged. For example: erase
            // OK, section 1 null, section 2 "Firmware Program Ok." ends at 100; erase failing ends
            // at 10 with no section programmed.
            if (updateOk && SPC1168PlatformBinData.FirmwareDataOfSPC1168PlatformSection1 != null)
            {
                this.PrintMesg("Program Firmware Section1 ...");
                retStr = FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, SPC1168PlatformBinData.FirmwareDataOfSPC1168PlatformSection1);
                this.PrintMesg(retStr);
                updateOk = (retStr == "Firmware Program Ok.");
            }

            if (updateOk && SPC1168PlatformBinData.FirmwareDataOfSPC1168PlatformSection2 != null)
            {
                this.PrintMesg("Program Firmware Section2 ...");
                retStr = FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10010000, SPC1168PlatformBinData.FirmwareDataOfSPC1168PlatformSection2);
                this.PrintMesg(retStr);
                updateOk = (retStr == "Firmware Program Ok.");
            }

            this.StopProgressBar(updateOk ? 100 : 10);
            // The lock is released once the last step has finished, and the busy flag is cleared
            // after that.
            System.Threading.Monitor.Exit(SerialPortClass.downloadLocker);
            ViewModel.NoProgressIsOnTheWay = true;
            return;
        }

        /// <summary>
        /// Makes no checks on the UI thread. The worker reports any failure in download mode or in
        /// the exchange itself.
        /// </summary>
        private void EraseFlash_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            EraseProcessThread = new Thread(EraseUserCodeRegion);
            EraseProcessThread.Start();
        }

        private void EraseFlash_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Erases user code regions in two download-mode sessions. The first reads the tool's
        /// project information. The user then picks regions in a dialog, and a second session
        /// erases each chosen address. Every step must be ACKed, or the job stops with a message
        /// naming that step.
        /// </summary>
        private void EraseUserCodeRegion()
        {
            List<uint> SelectedAddr = new List<uint>();
            List<byte> projInfoList = new List<byte>();
            byte[] cmdData = null;
            byte ack = 0;
            byte[] addrData = new byte[4];
            FunctionStatus.FuncStatus funcStatus = FunctionStatus.FuncStatus.ERROR;
            bool? dialogResult = false;

            this.PrintMesg(string.Empty);
            ViewModel.NoProgressIsOnTheWay = false;
            this.StartProgressBar();

            try
            {
                funcStatus = Progress.EnterDownloadMode();
                if (funcStatus == FunctionStatus.FuncStatus.ERROR)
                {
                    this.PrintMesg("Enter download mode error.");
                    this.StopProgressBar(10);
                    ViewModel.NoProgressIsOnTheWay = true;
                    return;
                }

                // 0x61 0x9E asks for the project information. This Dispatch overload takes
                // projInfoList by ref, and the list is then handed to the selection dialog.
                cmdData = new byte[] { 0x61, 0x9E };
                ack = SerialPortClass.Dispatch(cmdData, ref projInfoList, 5000);
                if (ack != (byte)Responses.ACK) { this.PrintMesg("Get project information - 0x61 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                // The first session is closed with 0x99 0x66 before the dialog opens. A new
                // session is entered only if the user picks something.
                cmdData = new byte[] { 0x99, 0x66 };
                ack = SerialPortClass.Dispatch(cmdData, 2000);
                if (ack != (byte)Responses.ACK) { this.PrintMesg("Exit - 0x99 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                SelectedAddr.Clear();
                // The dialog must be created on the UI thread. Invoke blocks this worker until the
                // dialog closes, and the lambda captures dialogResult and SelectedAddr, so both
                // hold the dialog's outcome afterwards.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProjectEraseSelect projectListPage = new ProjectEraseSelect(projInfoList, ref SelectedAddr)
                    {
                        Height = 620,
                        Width = 600
                    };

                    dialogResult = projectListPage.ShowDialog();
                });

                // Erasing needs both an OK result and at least one address. Cancel, or OK with
                // nothing picked, leads to "No user code region selected." with progress 0.
                if ((dialogResult == true) && (SelectedAddr.Count() != 0))
                {
                    PrintMesg("Start erase user code region ...");

                    funcStatus = Progress.EnterDownloadMode();
                    if (funcStatus == FunctionStatus.FuncStatus.ERROR)
                    {
                        this.PrintMesg("Enter download mode error.");
                        this.StopProgressBar(10);
                        ViewModel.NoProgressIsOnTheWay = true;
                        return;
                    }

                    // Each chosen address gets its own 0x45 0xBA command, then its little-endian
                    // address and checksum. The first missing ACK stops the loop, and regions
                    // already erased stay erased.
                    foreach (uint addr in SelectedAddr)
                    {
                        cmdData = new byte[] { 0x45, 0xBA };
                        ack = SerialPortClass.Dispatch(cmdData, 2000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Erase project region - 0x45 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                        addrData[0] = (byte)((addr & 0x000000FF));
                        addrData[1] = (byte)((addr & 0x0000FF00) >> 8);
                        addrData[2] = (byte)((addr & 0x00FF0000) >> 16);
                        addrData[3] = (byte)((addr & 0xFF000000) >> 24);
                        byte cs = DataStructure.CalculateChecksum(addrData);
                        cmdData = new byte[] { addrData[0], addrData[1], addrData[2], addrData[3], cs };
                        // The address message waits up to 15000, far longer than the 2000 used
                        // elsewhere, because the region is erased before this ACK comes back.
                        ack = SerialPortClass.Dispatch(cmdData, 15000);
                        if (ack != (byte)Responses.ACK) { this.PrintMesg("Erase project region - send addr No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }
                    }

                    // A final 0x99 0x66 closes the erase session. The success message is printed
                    // only after its ACK.
                    cmdData = new byte[] { 0x99, 0x66 };
                    ack = SerialPortClass.Dispatch(cmdData, 2000);
                    if (ack != (byte)Responses.ACK) { this.PrintMesg("Exit - 0x99 No ACK"); this.StopProgressBar(10); ViewModel.NoProgressIsOnTheWay = true; return; }

                    PrintMesg("Erase user code region success.");
                    this.StopProgressBar(100);
                }
                else
                {
                    PrintMesg("No user code region selected.");
                    this.StopProgressBar(0);
                }

                ViewModel.NoProgressIsOnTheWay = true;
            }
            catch (System.Exception exc)
            {
                this.PrintMesg("Error details: " + exc.Message);
                this.StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }

        /// <summary>
        /// Starts the CRC check on a worker thread without checking the port. The comparison itself
        /// happens inside the CRCCompare dialog.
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
        /// Shows the CRCCompare dialog for "SPC1168" and waits for it to close. The progress bar
        /// spins while the dialog is open. The job holds no download lock and sends nothing itself.
        /// </summary>
        private void CheckTargetChipDataCRC()
        {
            PrintMesg(string.Empty);

            ViewModel.NoProgressIsOnTheWay = false;
            this.StartProgressBar();

            try
            {
                // Invoke blocks this worker until the modal dialog closes, because windows must be
                // created on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var crcCompare = new CRCCompare("SPC1168")
                    {
                        Height = 280,
                        Width = 600
                    };

                    crcCompare.ShowDialog();
                });

                // Progress is set to 100 once the dialog closes, whatever the comparison showed.
                // Only an exception while opening the dialog leads to 10.
                this.StopProgressBar(100);
                ViewModel.NoProgressIsOnTheWay = true;
            }
            catch (System.Exception exc)
            {
                this.PrintMesg("Error details: " + exc.Message);
                this.StopProgressBar(10);
                ViewModel.NoProgressIsOnTheWay = true;
            }
        }

        #endregion
    }
}
