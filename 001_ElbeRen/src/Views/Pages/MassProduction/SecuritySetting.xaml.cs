/*
 * Builds a production Intel HEX file for one of several device platforms from up to four program
 * images, an optional OTP image and a platform-specific configuration block. The constructor
 * stores the device name, which every later branch compares against. It also wires three routed
 * commands: one loads a program file through AnalyzeFile into one of four slot fields, one loads
 * an OTP file, and one opens a per-platform settings dialog on a view model kept by this window.
 * btnExport_Click needs those settings to have been opened first. It builds ConfigData from them,
 * encrypts SPC1168/SPC2168 slots through CalculateEncryptData where enabled, and writes slots 1–4,
 * OTP, config and an end record, in that order, to a file the user picks. Problems found on the
 * way are shown in a flyout through PrintInfo, and the handler returns.
 */
using ElbeRen.FileParse;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;
using ElbeRen.ViewModels.Pages.MassProduction;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using System.Numerics;

namespace ElbeRen.Views.Pages.MassProduction;

public partial class SecuritySetting : Window
{
    /// <summary>
    /// Routed command for picking a program file; its parameter names the slot, "File1" to "File4".
    /// The static instance is shared by every window, and each window binds it to its own handlers
    /// in the constructor.
    /// </summary>
    public static RoutedCommand SecuritySettingSelectFileCommand = new RoutedCommand();
    /// <summary>
    /// State read by the XAML bindings: flyout text and colour, button enable, and the per-slot
    /// binary flags that export uses to choose between a typed and a parsed start address.
    /// </summary>
    public SecuritySettingViewModel ViewModel { get; set; }
    /// <summary>
    /// Routed command for picking the OTP file; the constructor binds it like the slot command.
    /// </summary>
    public static RoutedCommand SecuritySettingSelectOTPFileCommand = new RoutedCommand();
    /// <summary>
    /// Routed command that opens the platform's settings dialog; export refuses to run until it has
    /// been executed once.
    /// </summary>
    public static RoutedCommand SecuritySettingCommand = new RoutedCommand();

    /// <summary>
    /// These buffers, like the HexDataBlocks fields below, belong to each window, so a new window
    /// starts with none of them loaded.
    /// </summary>
    private byte[] ConfigData = null;
    /// <summary>
    /// Padded OTP image, a multiple of 4 bytes, that export writes. It is null until an OTP file
    /// loads and is set back to null whenever a new OTP file is chosen.
    /// </summary>
    private byte[] OTPData = null;

    /// <summary>
    /// Per-slot images padded by AnalyzeFile to a multiple of 256 bytes with 0xFF; export writes a
    /// slot only when its entry is not null. Each is an out argument of AnalyzeFile, so choosing a
    /// file for a slot clears its previous image first.
    /// </summary>
    private byte[] DownloadData1 = null;
    private byte[] DownloadData2 = null;
    private byte[] DownloadData3 = null;
    private byte[] DownloadData4 = null;

    /// <summary>
    /// Per-slot data as parsed, before padding; when its length is already a multiple of 256, the
    /// matching DownloadData field refers to this same array.
    /// </summary>
    private byte[] FlashData1 = null;
    private byte[] FlashData2 = null;
    private byte[] FlashData3 = null;
    private byte[] FlashData4 = null;
    /// <summary>
    /// OTP data as parsed, before padding to 4 bytes; OTPData may share this array.
    /// </summary>
    private byte[] FlashDataOTP = null;
    /// <summary>
    /// Start address read from a HEX file, or 0x1FFF8000 for an SPC1068 binary. UInt32.MaxValue
    /// means none was read; binary files on other platforms keep that value.
    /// </summary>
    private UInt32 CodeStartAddress1 = UInt32.MaxValue;
    private UInt32 CodeStartAddress2 = UInt32.MaxValue;
    private UInt32 CodeStartAddress3 = UInt32.MaxValue;
    private UInt32 CodeStartAddress4 = UInt32.MaxValue;
    /// <summary>
    /// Start address of a HEX OTP image, used at export only when the OTP file is not binary;
    /// choosing a new OTP file does not reset it.
    /// </summary>
    private UInt32 CodeStartAddressOTP = UInt32.MaxValue;
    private IList<DataBlock>? HexDataBlocks1 = null;
    private IList<DataBlock>? HexDataBlocks2 = null;
    private IList<DataBlock>? HexDataBlocks3 = null;
    private IList<DataBlock>? HexDataBlocks4 = null;
    /// <summary>
    /// Blocks of the OTP HEX file, kept so each block's start can be range-checked before the data
    /// is taken.
    /// </summary>
    private IList<DataBlock>? HexDataBlocksOTP = null;

    /// <summary>
    /// Platform name from the constructor. Every method branches on exact matches against four
    /// names, and any other name takes none of the branches.
    /// </summary>
    private String _devicename = String.Empty;

    /// <summary>
    /// Points at the chosen platform view model once SecuritySetting_Executed runs; btnExport_Click
    /// stops with an error while it is still null.
    /// </summary>
    private Object SecuritySettingInfoData = null;
    /// <summary>
    /// One settings view model per platform, created with the window and kept for its life. Values
    /// entered in a settings dialog therefore survive reopening it, and they are what export reads.
    /// </summary>
    private SecuritySettingSPC1068PlatformViewModel SPC1068PlatformviewModel = new SecuritySettingSPC1068PlatformViewModel();
    private SecuritySettingSPC1168PlatformViewModel SPC1168PlatformviewModel = new SecuritySettingSPC1168PlatformViewModel();
    private SecuritySettingSPC1169PlatformViewModel SPC1169PlatformviewModel = new SecuritySettingSPC1169PlatformViewModel();

    public SecuritySetting(String devicename)
    {
        this.Title = "Hex File Security Setting - " + devicename;
        // Bindings resolve against the window itself, so XAML paths reach the view model through
        // the ViewModel property.
        this.DataContext = this;
        _devicename = devicename;
        // Created before InitializeComponent so the view model already exists when the XAML
        // bindings are set up.
        ViewModel = new SecuritySettingViewModel();
        InitializeComponent();

        // OTPFileExist is true only for SPC1168 and SPC2168, the two platforms whose export writes
        // OTP records; other names leave the view model's default.
        if (_devicename == "SPC1068_Platform")
        {
            ViewModel.OTPFileExist = false;
        }
        else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
        {
            ViewModel.OTPFileExist = true;
        }
        else if (_devicename == "SPC1169_Platform")
        {
            ViewModel.OTPFileExist = false;
        }

        // Each CanExecute handler sets true unconditionally, so the three commands are always
        // enabled; the Executed handlers branch on the device name and the command parameter.
        this.CommandBindings.Add(new CommandBinding(SecuritySettingSelectFileCommand, SecuritySettingSelectFile_Executed,
                                                    SecuritySettingSelectFile_Enabled));
        this.CommandBindings.Add(new CommandBinding(SecuritySettingSelectOTPFileCommand, SecuritySettingSelectOTPFile_Executed,
                                                    SecuritySettingSelectOTPFile_Enabled));
        this.CommandBindings.Add(new CommandBinding(SecuritySettingCommand, SecuritySetting_Executed,
                                                    SecuritySetting_Enabled));
    }

    /// <summary>
    /// Shows mesg in the flyout, green for Success, red for Error and blue for Informational. Any
    /// other severity keeps the colour of the previous message. The flyout is opened before its
    /// content is set.
    /// </summary>
    private void PrintInfo(InfoBarSeverity level, String mesg)
    {
        if (level == InfoBarSeverity.Success)
        {
            ViewModel.UserDataFileSelectFlyoutBackgroundColor = Brushes.Green;
        }
        else if (level == InfoBarSeverity.Error)
        {
            ViewModel.UserDataFileSelectFlyoutBackgroundColor = Brushes.Red;
        }
        else if (level == InfoBarSeverity.Informational)
        {
            ViewModel.UserDataFileSelectFlyoutBackgroundColor = Brushes.Blue;
        }
        ViewModel.IsUserDataFileSelectFlyoutOpen = true;
        ViewModel.UserDataFileSelectFlyoutContent = mesg;
    }

    /// <summary>
    /// Loads one program file into the caller's slot fields, which are passed as out so writes land
    /// in them directly. It shows the path and binary flag, parses HEX or BIN, applies the
    /// platform's address rules and pads the data into downloadData. On success it enables the
    /// config and export buttons; on a failure it reports the error and returns, keeping the
    /// outputs already assigned.
    /// </summary>
    private void AnalyzeFile(String filenum, String filepath, out byte[] downloadData, out byte[] flashData, out UInt32 codeStartAddr,
                                out IList<DataBlock> hexDataBlocks)
    {
        CptResult ret = new CptResult();
        // Outputs are reset first, so a slot whose load fails ends with null downloadData, which
        // export treats as no file, instead of keeping an earlier file's image.
        downloadData = null;
        flashData = null;
        hexDataBlocks = null;
        codeStartAddr = UInt32.MaxValue;

        try
        {
            // The extension is compared upper-cased, so .hex and .HEX both match; a file with no
            // extension gives an empty string and falls to the unsupported-type branch.
            String extension = Path.GetExtension(filepath);
            if (extension.ToUpper() == ".HEX")
            {
                // The path and binary flag are shown before parsing, so they stay visible even
                // when the file is then refused.
                switch (filenum)
                {
                    case "File1":
                        ViewModel.File1IsBinaryFile = false;
                        ProgramFile1Path.Text = filepath;
                        break;
                    case "File2":
                        ViewModel.File2IsBinaryFile = false;
                        ProgramFile2Path.Text = filepath;
                        break;
                    case "File3":
                        ViewModel.File3IsBinaryFile = false;
                        ProgramFile3Path.Text = filepath;
                        break;
                    case "File4":
                        ViewModel.File4IsBinaryFile = false;
                        ProgramFile4Path.Text = filepath;
                        break;
                }

                // The first pass reads the file as a list of address blocks, so each block's start
                // can be checked against the platform's memory map before the data is taken.
                ret = FlashFile.ExtractBlockDataFromHexFile(filepath, out hexDataBlocks);
                if (ret.ErrorOccurred)
                {
                    PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                    return;
                }
                if (hexDataBlocks == null)
                {
                    PrintInfo(InfoBarSeverity.Error, "Do not Extract Valid Data from hex file!");
                    return;
                }

                if (_devicename == "SPC1068_Platform")
                {
                    // This test refuses a file only when it has other than one block and its first
                    // block starts below 0x1FFF8000; a single block goes on to the address check
                    // below.
                    if ((hexDataBlocks.Count != 1) && (hexDataBlocks[0].Address < 0x1FFF8000))
                    {
                        PrintInfo(InfoBarSeverity.Error, "Hex file is not generated by Keil Compiler!");
                        return;
                    }

                    // Several blocks are read again through ExtractDataFromHexFile, which returns
                    // one data array with its start address; a single block supplies both
                    // directly.
                    if (hexDataBlocks.Count > 1)
                    {
                        ret = FlashFile.ExtractDataFromHexFile(filepath, out flashData, out codeStartAddr);
                        if (ret.ErrorOccurred)
                        {
                            PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                            return;
                        }
                    }
                    else
                    {
                        flashData = hexDataBlocks[0].Data;
                        codeStartAddr = hexDataBlocks[0].Address;
                    }

                    // The accepted window runs from 0x1FFF8000 to 0x20003FFF, measured with the
                    // whole image's length. The sum of uint and int is computed as long, so it
                    // cannot wrap. Example: 0x8000 bytes at 0x1FFF8000 end at 0x20000000 and pass.
                    if ((codeStartAddr < 0x1FFF8000) || ((codeStartAddr + flashData.Length) > 0x20003FFF))
                    {
                        PrintInfo(InfoBarSeverity.Error, "Invalid data start address - 0x" + codeStartAddr.ToString("X8") + "!");
                        return;
                    }

                    // Pads to the next multiple of 256 with 0xFF. Example: 1000 bytes leave 1000 %
                    // 256 = 232, so 24 bytes are added and cnt is 1024. CalculateEncryptData works
                    // in 256-byte pieces and depends on this length.
                    if ((flashData.Length % 256) != 0)
                    {
                        Int32 cnt = flashData.Length + (256 - flashData.Length % 256);
                        downloadData = new byte[cnt];
                        for (Int32 n = 0; n < flashData.Length; n++)
                        {
                            downloadData[n] = flashData[n];
                        }

                        for (Int32 n = flashData.Length; n < cnt; n++)
                        {
                            downloadData[n] = 0xFF;
                        }
                    }
                    else
                    {
                        // Already aligned, so downloadData and flashData refer to the same array.
                        downloadData = flashData;
                    }
                }
                else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
                {
                    // Only block start addresses are checked. Starts from 0x11000400 up to
                    // 0x110005FE are refused, and so are starts from 0x11000600 up to 0x110007FE.
                    // These are the OTP window accepted for OTP files and the area export fills
                    // with config. Starts in 0x10000000–0x1007FFFF pass, and any other start is
                    // reported with its address.
                    foreach (DataBlock block in hexDataBlocks)
                    {
                        if ((block.Address >= 0x11000400) && (block.Address < 0x110005FF))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Hex file is not generated by Keil Compiler!");
                            return;
                        }
                        else if ((block.Address >= 0x11000600) && (block.Address < 0x110007FF))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Hex file is not generated by Keil Compiler!");
                            return;
                        }
                        else if ((block.Address >= 0x10000000) && (block.Address < 0x10080000))
                        {
                            //do nothing
                        }
                        else
                        {
                            PrintInfo(InfoBarSeverity.Error, "Invalid data start address - 0x" + block.Address.ToString("X8") + "!");
                            return;
                        }
                    }

                    // Once the map check passes, the file is read as one data array with its start
                    // address, which export uses for HEX slots on this platform.
                    ret = FlashFile.ExtractDataFromHexFile(filepath, out flashData, out codeStartAddr);
                    if (ret.ErrorOccurred)
                    {
                        PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                        return;
                    }

                    // Same 256-byte 0xFF padding as the SPC1068 branch; a 512-byte image stays as
                    // is and shares the flashData array.
                    if ((flashData.Length % 256) != 0)
                    {
                        Int32 cnt = flashData.Length + (256 - flashData.Length % 256);
                        downloadData = new byte[cnt];
                        for (Int32 n = 0; n < flashData.Length; n++)
                        {
                            downloadData[n] = flashData[n];
                        }

                        for (Int32 n = flashData.Length; n < cnt; n++)
                        {
                            downloadData[n] = 0xFF;
                        }
                    }
                    else
                    {
                        downloadData = flashData;
                    }
                }
                else if (_devicename == "SPC1169_Platform")
                {
                    foreach (DataBlock block in hexDataBlocks)
                    {
                        // Blocks may not start in 0x1001FFF0–0x1001FFFF, where export writes the
                        // SPC1169 config block. Any other start outside 0x10000000–0x1001FFFF is
                        // refused. Only start addresses are tested.
                        if ((block.Address >= 0x1001FFF0) && (block.Address < 0x10020000))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Hex file is not generated by Keil Compiler!");
                            return;
                        }
                        else if ((block.Address >= 0x10000000) && (block.Address < 0x10020000))
                        {
                            //do nothing
                        }
                        else
                        {
                            PrintInfo(InfoBarSeverity.Error, "Invalid data start address - 0x" + block.Address.ToString("X8") + "!");
                            return;
                        }
                    }

                    // Same extraction as the SPC1168 branch; the checked blocks all start inside
                    // 0x10000000–0x1001FFEF.
                    ret = FlashFile.ExtractDataFromHexFile(filepath, out flashData, out codeStartAddr);
                    if (ret.ErrorOccurred)
                    {
                        PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                        return;
                    }

                    // Same 256-byte padding as the other platforms.
                    if ((flashData.Length % 256) != 0)
                    {
                        Int32 cnt = flashData.Length + (256 - flashData.Length % 256);
                        downloadData = new byte[cnt];
                        for (Int32 n = 0; n < flashData.Length; n++)
                        {
                            downloadData[n] = flashData[n];
                        }

                        for (Int32 n = flashData.Length; n < cnt; n++)
                        {
                            downloadData[n] = 0xFF;
                        }
                    }
                    else
                    {
                        downloadData = flashData;
                    }
                }
            }
            else if (extension.ToUpper() == ".BIN")
            {
                // Binary files carry no address, so no map check is done; export takes their start
                // address from the slot's address box instead.
                switch (filenum)
                {
                    case "File1":
                        ViewModel.File1IsBinaryFile = true;
                        ProgramFile1Path.Text = filepath;
                        break;
                    case "File2":
                        ViewModel.File2IsBinaryFile = true;
                        ProgramFile2Path.Text = filepath;
                        break;
                    case "File3":
                        ViewModel.File3IsBinaryFile = true;
                        ProgramFile3Path.Text = filepath;
                        break;
                    case "File4":
                        ViewModel.File4IsBinaryFile = true;
                        ProgramFile4Path.Text = filepath;
                        break;
                }

                // The whole binary becomes flashData; the error text is the same as for HEX
                // parsing.
                ret = FlashFile.ExtractDataFromBinFile(filepath, out flashData);
                if (ret.ErrorOccurred)
                {
                    PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                    return;
                }
                // Only SPC1068 gets a fixed start for a binary, and it goes into its config block;
                // other platforms keep UInt32.MaxValue here.
                if (_devicename == "SPC1068_Platform")
                {
                    codeStartAddr = 0x1FFF8000;
                }

                // Binary images get the same padding as HEX images: a 300-byte file leaves 300 %
                // 256 = 44, gains 212 bytes of 0xFF and becomes 512 bytes.
                if ((flashData.Length % 256) != 0)
                {
                    Int32 cnt = flashData.Length + (256 - flashData.Length % 256);
                    downloadData = new byte[cnt];
                    for (Int32 n = 0; n < flashData.Length; n++)
                    {
                        downloadData[n] = flashData[n];
                    }

                    for (Int32 n = flashData.Length; n < cnt; n++)
                    {
                        downloadData[n] = 0xFF;
                    }
                }
                else
                {
                    downloadData = flashData;
                }
            }
            else
            {
                // Any other extension is refused; the outputs stay as reset at the top.
                PrintInfo(InfoBarSeverity.Error, "Not support file type [" + extension + "]!");
                return;
            }

            // Reached only when every check passed; each early return skips it, so a failed load
            // leaves the buttons as they were.
            ViewModel.ConfigButtonEn = true;
            ExportButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            // An exception, for example from an unreadable file or from indexing an empty block
            // list, is shown with its message; outputs keep what was assigned before it.
            PrintInfo(InfoBarSeverity.Error, "Exception occurred when loading program file! Details: " + error.Message);
        }
    }

    /// <summary>
    /// Asks for a .hex or .bin file and passes it to AnalyzeFile with the slot named by the command
    /// parameter, handing over that slot's four fields as out arguments. Cancelling the dialog
    /// leaves every slot unchanged.
    /// </summary>
    private void SecuritySettingSelectFile_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.Filter = "Hex File(*.hex)|*.hex;*.HEX|Bin File(*.bin)|*.bin;*.BIN";
        dlg.FileName = "*.hex";

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The object parameter is matched against the string constants; any other parameter does
        // nothing after the dialog closes.
        switch (e.Parameter)
        {
            case "File1":
                AnalyzeFile(e.Parameter.ToString(), dlg.FileName, out DownloadData1, out FlashData1, out CodeStartAddress1, out HexDataBlocks1);
                break;
            case "File2":
                AnalyzeFile(e.Parameter.ToString(), dlg.FileName, out DownloadData2, out FlashData2, out CodeStartAddress2, out HexDataBlocks2);
                break;
            case "File3":
                AnalyzeFile(e.Parameter.ToString(), dlg.FileName, out DownloadData3, out FlashData3, out CodeStartAddress3, out HexDataBlocks3);
                break;
            case "File4":
                AnalyzeFile(e.Parameter.ToString(), dlg.FileName, out DownloadData4, out FlashData4, out CodeStartAddress4, out HexDataBlocks4);
                break;
        }
    }

    private void SecuritySettingSelectFile_Enabled(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }

    /// <summary>
    /// Loads the OTP file into OTPData, padded to a multiple of 4 bytes with 0xFF. A HEX OTP file
    /// yields data only for SPC1168 and SPC2168; for other platforms it is parsed, but OTPData
    /// stays null. A binary OTP file is accepted on any platform, though export writes OTP records
    /// only for SPC1168 and SPC2168.
    /// </summary>
    private void SecuritySettingSelectOTPFile_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.Filter = "Hex File(*.hex)|*.hex;*.HEX|Bin File(*.bin)|*.bin;*.BIN";
        dlg.FileName = "*.hex";

        try
        {
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            // The chosen path is shown before any check, so it stays in the box even when the file
            // is refused.
            OTPFilePath.Text = dlg.FileName;
            if (String.IsNullOrEmpty(OTPFilePath.Text))
            {
                PrintInfo(InfoBarSeverity.Error, "Program File Empty!");
                return;
            }
            CptResult ret = new CptResult();
            // The previous OTP image is cleared first, so a failed load leaves OTPData null, which
            // export treats as no OTP file.
            FlashDataOTP = null;
            HexDataBlocksOTP = null;
            OTPData = null;
            String extension = Path.GetExtension(OTPFilePath.Text);
            if (extension.ToUpper() == ".HEX")
            {
                ViewModel.OTPFileisBinaryFile = false;
                ret = FlashFile.ExtractBlockDataFromHexFile(OTPFilePath.Text, out HexDataBlocksOTP);
                if (ret.ErrorOccurred)
                {
                    PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                    return;
                }

                if (HexDataBlocksOTP == null)
                {
                    PrintInfo(InfoBarSeverity.Error, "Do not Extract Valid Data from hex file!");
                    return;
                }

                if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
                {
                    // Every block must start within 0x11000400–0x110005FF; a single block outside
                    // that window refuses the whole file.
                    foreach (DataBlock block in HexDataBlocksOTP)
                    {
                        if ((block.Address < 0x11000400) || (block.Address > 0x110005FF))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Hex file is not generated by Keil Compiler!");
                            return;
                        }
                    }

                    // After the window check, the file is read as one array with its start
                    // address, which export uses for a HEX OTP file.
                    ret = FlashFile.ExtractDataFromHexFile(OTPFilePath.Text, out FlashDataOTP, out CodeStartAddressOTP);
                    if (ret.ErrorOccurred)
                    {
                        PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                        return;
                    }

                    // Pads to a multiple of 4 with 0xFF. Example: 10 bytes leave 10 % 4 = 2, so 2
                    // bytes are added and OTPData is 12 bytes long.
                    if ((FlashDataOTP.Length % 4) != 0)
                    {
                        Int32 cnt = FlashDataOTP.Length + (4 - FlashDataOTP.Length % 4);
                        OTPData = new byte[cnt];
                        for (Int32 n = 0; n < FlashDataOTP.Length; n++)
                        {
                            OTPData[n] = FlashDataOTP[n];
                        }

                        for (Int32 n = FlashDataOTP.Length; n < cnt; n++)
                        {
                            OTPData[n] = 0xFF;
                        }
                    }
                    else
                    {
                        // Aligned data is used as is and shares FlashDataOTP's array.
                        OTPData = FlashDataOTP;
                    }
                }
            }
            else if (extension.ToUpper() == ".BIN")
            {
                // A binary OTP file is not range-checked; its start address comes from
                // OTPFileStartAddr at export time.
                ViewModel.OTPFileisBinaryFile = true;
                ret = FlashFile.ExtractDataFromBinFile(OTPFilePath.Text, out FlashDataOTP);
                if (ret.ErrorOccurred)
                {
                    PrintInfo(InfoBarSeverity.Error, "Parse hex file error!");
                    return;
                }

                // Same 4-byte padding as the HEX path; a 20-byte file stays 20 bytes.
                if ((FlashDataOTP.Length % 4) != 0)
                {
                    Int32 cnt = FlashDataOTP.Length + (4 - FlashDataOTP.Length % 4);
                    OTPData = new byte[cnt];
                    for (Int32 n = 0; n < FlashDataOTP.Length; n++)
                    {
                        OTPData[n] = FlashDataOTP[n];
                    }

                    for (Int32 n = FlashDataOTP.Length; n < cnt; n++)
                    {
                        OTPData[n] = 0xFF;
                    }
                }
                else
                {
                    OTPData = FlashDataOTP;
                }
            }
            else
            {
                PrintInfo(InfoBarSeverity.Error, "Not support file type[ " + extension + " ]");
                return;
            }
        }
        catch (Exception error)
        {
            // Exceptions while reading the OTP file are shown with their message; OTP fields
            // cleared above stay cleared.
            PrintInfo(InfoBarSeverity.Error, "Exception occurred when loading program file! Details: " + error.Message);
        }
    }

    private void SecuritySettingSelectOTPFile_Enabled(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }

    /// <summary>
    /// Points SecuritySettingInfoData at the platform's view model. For SPC1168/SPC2168 and SPC1169
    /// it also opens that platform's settings dialog modally on the view model. The dialog result
    /// is not read, so settings count as configured once this runs, even if the dialog closes
    /// unchanged. SPC1068 gets no dialog; export uses its view model with the values it holds.
    /// </summary>
    private void SecuritySetting_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_devicename == "SPC1068_Platform")
        {
            SecuritySettingInfoData = SPC1068PlatformviewModel;
        }
        else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
        {
            // SPC1168 and SPC2168 share one view model; only CacheIsExist is set differently,
            // false for SPC1168 and true for SPC2168.
            if (_devicename == "SPC1168_Platform")
            {
                SPC1168PlatformviewModel.CacheIsExist = false;
            }
            else
            {
                SPC1168PlatformviewModel.CacheIsExist = true;
            }
            SecuritySettingInfoData = SPC1168PlatformviewModel;
            // ShowDialog blocks until the dialog closes, and edits land directly in the view model
            // field that export reads.
            SecuritySetting_SPC1168Platform window = new SecuritySetting_SPC1168Platform(SPC1168PlatformviewModel);
            window.Height = 600;
            window.Width = 500;
            window.ShowDialog();
        }
        else if (_devicename == "SPC1169_Platform")
        {
            SecuritySettingInfoData = SPC1169PlatformviewModel;
            // Same modal pattern for SPC1169, with a shorter window.
            SecuritySetting_SPC1169Platform window = new SecuritySetting_SPC1169Platform(SPC1169PlatformviewModel);
            window.Height = 500;
            window.Width = 500;
            window.ShowDialog();
        }
    }

    private void SecuritySetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }

    /// <summary>
    /// Returns a 512-byte header followed by the AES-256-CBC encryption of rawData. The header
    /// holds a 64-byte frame with random bytes, the data length, the IV and the key, raised to the
    /// power E modulo N and written little-endian, zero-filled to 512 bytes. rawData's length must
    /// be a multiple of 256, and Keys must hold 32 bytes. When the modular result does not fit in
    /// 64 bytes, it reports an error and returns null.
    /// </summary>
    private byte[] CalculateEncryptData(byte[] rawData, List<byte> Keys)
    {
        // A fresh GUID supplies the frame's filler bytes; only its first 9 bytes are used.
        List<byte> RandomData = new List<byte>();
        Guid guid = Guid.NewGuid();
        RandomData.AddRange(guid.ToByteArray());

        List<byte> TmpKeys = new List<byte>();
        List<byte> DecIV = new List<byte>();
        // A second GUID supplies the 16-byte CBC IV, so each call encrypts under a new IV that
        // travels inside the frame.
        guid = Guid.NewGuid();
        DecIV.AddRange(guid.ToByteArray());

        TmpKeys.AddRange(Keys);
        // Rijndael with a 128-bit block and a 256-bit key is AES-256; assigning Key with a length
        // Rijndael does not accept makes the setter throw.
        RijndaelManaged rm = new RijndaelManaged();
        rm.Mode = CipherMode.CBC;
        rm.Padding = PaddingMode.Zeros;
        rm.KeySize = 256;
        rm.BlockSize = 128;
        rm.Key = TmpKeys.ToArray();
        rm.IV = DecIV.ToArray();
        ICryptoTransform SymEncry = rm.CreateEncryptor();

        List<byte> EncryptRawData = new List<byte>();
        // Each 256-byte piece goes through TransformFinalBlock on its own. Since 256 is a multiple
        // of the 16-byte block, Zeros padding adds nothing, and each piece yields 256 bytes, so
        // the ciphertext is as long as rawData.
        for (Int32 n = 0; n < rawData.Length; n += 256)
        {
            byte[] encDataPiece = SymEncry.TransformFinalBlock(rawData, n, 256);
            EncryptRawData.AddRange(encDataPiece);
        }

        // Frame layout: bytes 0–1 fixed, 2–10 random, 11 zero, 12–15 the data length, 16–31 the IV
        // and 32–63 the key.
        byte[] FrameData = new byte[64];
        FrameData[0] = 0x00;
        FrameData[1] = 0x02;
        for (Int32 n = 0; n < 9; n++)
        {
            FrameData[2 + n] = RandomData[n];
        }
        FrameData[11] = 0x00;

        // The length is little-endian; 1024 (0x400) gives bytes 12–15 = 00 04 00 00. It is
        // rawData's padded length, not the original file length.
        FrameData[12] = (byte)((rawData.Length & 0x000000FF));
        FrameData[13] = (byte)((rawData.Length & 0x0000FF00) >> 8);
        FrameData[14] = (byte)((rawData.Length & 0x00FF0000) >> 16);
        FrameData[15] = (byte)((rawData.Length & 0xFF000000) >> 24);

        // The IV is written as its four 4-byte groups in reverse order, keeping the byte order
        // inside each group: IV bytes 12–15 come first and bytes 0–3 last.
        FrameData[16] = DecIV[12];
        FrameData[17] = DecIV[13];
        FrameData[18] = DecIV[14];
        FrameData[19] = DecIV[15];
        FrameData[20] = DecIV[8];
        FrameData[21] = DecIV[9];
        FrameData[22] = DecIV[10];
        FrameData[23] = DecIV[11];
        FrameData[24] = DecIV[4];
        FrameData[25] = DecIV[5];
        FrameData[26] = DecIV[6];
        FrameData[27] = DecIV[7];
        FrameData[28] = DecIV[0];
        FrameData[29] = DecIV[1];
        FrameData[30] = DecIV[2];
        FrameData[31] = DecIV[3];

        // The key gets the same treatment across 32 bytes. Its eight 4-byte groups are written
        // last group first, so key bytes 28–31 open this area and bytes 0–3 end it at 60–63.
        FrameData[32] = TmpKeys[28];
        FrameData[33] = TmpKeys[29];
        FrameData[34] = TmpKeys[30];
        FrameData[35] = TmpKeys[31];
        FrameData[36] = TmpKeys[24];
        FrameData[37] = TmpKeys[25];
        FrameData[38] = TmpKeys[26];
        FrameData[39] = TmpKeys[27];
        FrameData[40] = TmpKeys[20];
        FrameData[41] = TmpKeys[21];
        FrameData[42] = TmpKeys[22];
        FrameData[43] = TmpKeys[23];
        FrameData[44] = TmpKeys[16];
        FrameData[45] = TmpKeys[17];
        FrameData[46] = TmpKeys[18];
        FrameData[47] = TmpKeys[19];

        FrameData[48] = TmpKeys[12];
        FrameData[49] = TmpKeys[13];
        FrameData[50] = TmpKeys[14];
        FrameData[51] = TmpKeys[15];
        FrameData[52] = TmpKeys[8];
        FrameData[53] = TmpKeys[9];
        FrameData[54] = TmpKeys[10];
        FrameData[55] = TmpKeys[11];
        FrameData[56] = TmpKeys[4];
        FrameData[57] = TmpKeys[5];
        FrameData[58] = TmpKeys[6];
        FrameData[59] = TmpKeys[7];
        FrameData[60] = TmpKeys[0];
        FrameData[61] = TmpKeys[1];
        FrameData[62] = TmpKeys[2];
        FrameData[63] = TmpKeys[3];

        // Placeholder: device RSA public modulus, 64 bytes, little-endian
        byte[] N = new byte[64];
        // BigInteger reads an array as little-endian two's complement; the extra 0x00 on top keeps
        // the modulus positive whatever its highest byte is.
        List<byte> TmpNList = new List<byte>();
        TmpNList.AddRange(N);
        TmpNList.Add(0x00);

        BigInteger bigN = new BigInteger(TmpNList.ToArray());

        // E reads little-endian as 0x010001; its top byte has the sign bit clear, so no extra zero
        // is needed.
        byte[] E = new byte[3];
        E[0] = 0x01;
        E[1] = 0x00;
        E[2] = 0x01;
        BigInteger bigE = new BigInteger(E);

        // The frame is reversed, so FrameData[0] becomes the most significant byte, and a 0x00 is
        // appended to keep the value positive; the integer is the frame read big-endian.
        TmpNList = new List<byte>();
        TmpNList.AddRange(FrameData);
        TmpNList.Reverse();
        TmpNList.Add(0x00);
        BigInteger bigData = new BigInteger(TmpNList.ToArray());

        BigInteger bigEncryptData = BigInteger.ModPow(bigData, bigE, bigN);//bigData ^ bigE % bigN

        // ToByteArray is little-endian and adds a 0x00 byte when the highest byte's top bit is
        // set, so a value below 2^512 takes at most 65 bytes, the 65th being zero.
        TmpNList = new List<byte>();
        TmpNList.AddRange(bigEncryptData.ToByteArray());

        // More than 65 bytes, or a 65th byte that is not zero, means the result needs more than 64
        // bytes of magnitude; the error is shown and null returned.
        if (TmpNList.Count > 65)
        {
            PrintInfo(InfoBarSeverity.Error, "Frame Encrypt Error!");
            return null;
        }
        if (TmpNList.Count == 65)
        {
            if (TmpNList[64] != 0x00)
            {
                PrintInfo(InfoBarSeverity.Error, "Frame Encrypt Error!");
                return null;
            }
        }
        // Zero bytes are added until the header is 512 bytes, whatever the result's length.
        // Example: a 64-byte result gets 448 zeros, and 1024 bytes of data then make a 1536-byte
        // return.
        Int32 Ecnt = TmpNList.Count;
        for (Int32 n = 0; n < (512 - Ecnt); n++)
        {
            TmpNList.Add(0x00);
        }

        // The ciphertext follows the header, so the caller's record count covers both.
        TmpNList.AddRange(EncryptRawData);
        return TmpNList.ToArray();
    }

    /// <summary>
    /// Builds the production HEX file. It checks that settings and data exist and builds ConfigData
    /// for the platform. It then turns slots 1–4, the OTP image and the config block into Intel HEX
    /// records in that order, adds an end-of-file record and writes the list to a file the user
    /// picks. A check that fails stops the export with a flyout message before anything is written,
    /// and an exception ends in the generic failure message.
    /// </summary>
    private void btnExport_Click(object sender, EventArgs e)
    {
        // Requires SecuritySetting_Executed to have run at least once in this window.
        if (SecuritySettingInfoData == null)
        {
            PrintInfo(InfoBarSeverity.Error, "No Security Setting Data Configed!");
            return;
        }

        if (_devicename == "SPC1068_Platform")
        {
            // SPC1068 needs slot 1, whose start and length go into its config block; the other
            // platforms need at least one of the four slots. Other names skip the check.
            if (DownloadData1 == null || DownloadData1.Length == 0)
            {
                PrintInfo(InfoBarSeverity.Error, "No Valid Data!");
                return;
            }
        }
        else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
        {
            if ((DownloadData1 == null || DownloadData1.Length == 0) &&
                (DownloadData2 == null || DownloadData2.Length == 0) &&
                (DownloadData3 == null || DownloadData3.Length == 0) &&
                (DownloadData4 == null || DownloadData4.Length == 0))
            {
                PrintInfo(InfoBarSeverity.Error, "No Valid Data!");
                return;
            }
        }
        else if (_devicename == "SPC1169_Platform")
        {
            if ((DownloadData1 == null || DownloadData1.Length == 0) &&
                (DownloadData2 == null || DownloadData2.Length == 0) &&
                (DownloadData3 == null || DownloadData3.Length == 0) &&
                (DownloadData4 == null || DownloadData4.Length == 0))
            {
                PrintInfo(InfoBarSeverity.Error, "No Valid Data!");
                return;
            }
        }

        // start_address and byte_cnt are reused by every slot section and by the config block;
        // each section sets both before use.
        UInt32 start_address = 0;
        UInt32 byte_cnt = 0;

        try
        {
            // Clears the flyout with an empty informational message before the build starts.
            PrintInfo(InfoBarSeverity.Informational, "");

            List<string> HexRecordList = new List<string>();
            byte[] MyDataBuf = null;
            UInt16 waddress = 0;
            MY_HexRecord MyRecord = null;
            // Data records carry 16 bytes each; a shorter final record takes any remainder.
            UInt32 bytes_of_record = 16;

            if (_devicename == "SPC1068_Platform")
            {
                // The SPC1068 config block is 68 bytes. Bytes 0–7 hold the start address and image
                // length, little-endian. Bytes 8–59 hold optional keys and a random-number
                // address, with 0xFF where a feature is off. A 4-byte mask sits at 60–63 and a
                // CRC-32 at 64–67.
                ConfigData = new byte[68];
                // Uses slot 1's start from AnalyzeFile, which is 0x1FFF8000 for a binary file.
                ConfigData[0] = (byte)(CodeStartAddress1);
                ConfigData[1] = (byte)(CodeStartAddress1 >> 8);
                ConfigData[2] = (byte)(CodeStartAddress1 >> 16);
                ConfigData[3] = (byte)(CodeStartAddress1 >> 24);

                // The length is that of the padded slot-1 image, so it is a multiple of 256.
                ConfigData[4] = (byte)(DownloadData1.Length);
                ConfigData[5] = (byte)(DownloadData1.Length >> 8);
                ConfigData[6] = (byte)(DownloadData1.Length >> 16);
                ConfigData[7] = (byte)(DownloadData1.Length >> 24);

                // 0xFF fills every setting first; each enabled feature then overwrites its own
                // range.
                for (Int32 n = 8; n < 60; n++)
                {
                    ConfigData[n] = 0xFF;
                }

                if (SPC1068PlatformviewModel.EnableDebugLock)
                {
                    // 16 debug-lock key bytes go to 8–23; DebugLockKeys must hold at least 16
                    // bytes.
                    for (Int32 n = 8; n < 24; n++)
                    {
                        ConfigData[n] = SPC1068PlatformviewModel.DebugLockKeys[n - 8];
                    }
                }

                if (SPC1068PlatformviewModel.EnableEncrypt)
                {
                    // 32 encryption key bytes go to 24–55.
                    for (Int32 n = 24; n < 56; n++)
                    {
                        ConfigData[n] = SPC1068PlatformviewModel.EncryptKeys[n - 24];
                    }
                }

                if (SPC1068PlatformviewModel.EnableRandomNumProtect)
                {
                    // RandomNumAddr goes little-endian into 56–59.
                    ConfigData[56] = (byte)(SPC1068PlatformviewModel.RandomNumAddr);
                    ConfigData[57] = (byte)(SPC1068PlatformviewModel.RandomNumAddr >> 8);
                    ConfigData[58] = (byte)(SPC1068PlatformviewModel.RandomNumAddr >> 16);
                    ConfigData[59] = (byte)(SPC1068PlatformviewModel.RandomNumAddr >> 24);
                }

                // A new GUID per export supplies the mask, so two exports with the same settings
                // differ in bytes 0–63.
                Guid guid = Guid.NewGuid();
                byte[] guid_buf = guid.ToByteArray();

                ConfigData[60] = guid_buf[0];
                ConfigData[61] = guid_buf[1];
                ConfigData[62] = guid_buf[2];
                ConfigData[63] = guid_buf[3];

                // Each of the fifteen 4-byte words in 0–59 is XORed with the mask stored at 60–63,
                // and XOR with the same mask restores them. Example: a 0xFF byte under mask byte
                // 0x3C becomes 0xC3.
                for (Int32 n = 0; n < 60; n += 4)
                {
                    ConfigData[n + 0] ^= guid_buf[0];
                    ConfigData[n + 1] ^= guid_buf[1];
                    ConfigData[n + 2] ^= guid_buf[2];
                    ConfigData[n + 3] ^= guid_buf[3];
                }

                // CRC-32 with the reflected polynomial 0xEDB88320 over a length of 64, the masked
                // words plus the mask. It is computed after masking, so it covers the bytes as
                // written, and it is stored little-endian.
                UInt32 crc = DataStructure.do_crc32(ConfigData, 60 + 4, 0xEDB88320);
                ConfigData[64 + 0] = (byte)(crc >> 0);
                ConfigData[64 + 1] = (byte)(crc >> 8);
                ConfigData[64 + 2] = (byte)(crc >> 16);
                ConfigData[64 + 3] = (byte)(crc >> 24);
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // The SPC1168/SPC2168 config block has four 64-byte zone entries, then watchdog
                // and cache words, then 62 words of 0xFF. That gives 256 + 8 + 248 = 512 bytes,
                // built only from 4-byte appends.
                List<byte> tCDat = new List<byte>();
                byte[] bufs = new byte[4];
                for (Int32 i = 0; i < 4; ++i)
                {
                    // Each zone entry starts with an info-lock word, zeros when enabled and 0xFF
                    // when not.
                    if (SPC1168PlatformviewModel.EnableInfoLocks[i])
                    {
                        tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                    }
                    else
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }

                    // Next comes an 8-byte encryption pair; when encryption is on, its first word
                    // is the fixed pattern here, otherwise both words are 0xFF.
                    if (SPC1168PlatformviewModel.EnableEncrypts[i])
                    {
                        tCDat.AddRange(new byte[] { 0xDE, 0xC0, 0xDE, 0x00 });
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                    else
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }

                    // Flash zone: an enable word, then the zone address parsed from its hex text.
                    if (SPC1168PlatformviewModel.EnableFlashZones[i])
                    {
                        tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                    }
                    else
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                    // Convert.ToInt32 with base 16 reads up to 8 hex digits, and text it cannot
                    // parse throws, ending the export in the catch. Example: "10004000" gives the
                    // bytes 00 40 00 10.
                    bufs[0] = (byte)(Convert.ToInt32(SPC1168PlatformviewModel.FlashZoneAddrs[i], 16) & 0x000000FF);
                    bufs[1] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.FlashZoneAddrs[i], 16) & 0x0000FF00) >> 8);
                    bufs[2] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.FlashZoneAddrs[i], 16) & 0x00FF0000) >> 16);
                    bufs[3] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.FlashZoneAddrs[i], 16) & 0xFF000000) >> 24);
                    tCDat.AddRange(bufs);

                    // RAM zone: an enable word and a little-endian address, handled like the flash
                    // zone.
                    if (SPC1168PlatformviewModel.EnableRamZones[i])
                    {
                        tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                    }
                    else
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                    bufs[0] = (byte)(Convert.ToInt32(SPC1168PlatformviewModel.RamZoneAddrs[i], 16) & 0x000000FF);
                    bufs[1] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.RamZoneAddrs[i], 16) & 0x0000FF00) >> 8);
                    bufs[2] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.RamZoneAddrs[i], 16) & 0x00FF0000) >> 16);
                    bufs[3] = (byte)((Convert.ToInt32(SPC1168PlatformviewModel.RamZoneAddrs[i], 16) & 0xFF000000) >> 24);
                    tCDat.AddRange(bufs);

                    // Nine 0xFF words complete the entry at 64 bytes: 4 + 8 + 4 + 4 + 4 + 4 + 36.
                    for (Int32 j = 0; j < 9; ++j)
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                }

                // Watchdog word: zeros when enabled, 0xFF when not.
                if (SPC1168PlatformviewModel.IsWdtEnable)
                {
                    tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                }
                else
                {
                    tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }

                // The cache word takes its enable pattern only when the view model reports a cache
                // and the user enabled it; otherwise it is 0xFF.
                if (SPC1168PlatformviewModel.HasCache)
                {
                    if (SPC1168PlatformviewModel.IsCacheEnable)
                    {
                        tCDat.AddRange(new byte[] { 0x51, 0xE5, 0xCC, 0x1A });
                    }
                    else
                    {
                        tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                }
                else
                {
                    tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }

                // 62 words of 0xFF pad the block to 512 bytes, which fills 0x11000600–0x110007FF,
                // the range AnalyzeFile refuses for program blocks.
                for (Int32 i = 0; i < 62; i++)
                {
                    tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }

                ConfigData = tCDat.ToArray();
                if ((ConfigData.Length % 4) != 0)
                {
                    PrintInfo(InfoBarSeverity.Error, "Config data length is not align 4!");
                    return;
                }
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // The SPC1169 config block holds the password bytes when password unlock is on and
                // a password is set, else 8 zero bytes, followed by watchdog and debug-lock words.
                // With an 8-byte password it is 16 bytes and fills 0x1001FFF0–0x1001FFFF exactly.
                List<byte> tCDat = new List<byte>();
                if (SPC1169PlatformviewModel.IsPasswordUnlock
                    && SPC1169PlatformviewModel.Password.Count > 0)
                {
                    foreach (byte item in SPC1169PlatformviewModel.Password)
                    {
                        tCDat.Add(item);
                    }
                }
                else
                {
                    tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                }

                // Watchdog word: zeros when enabled, 0xFF when not.
                if (SPC1169PlatformviewModel.IsWdtEnable)
                {
                    tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                }
                else
                {
                    tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }

                // Debug-lock word: zeros when locked, 0xFF when not.
                if (SPC1169PlatformviewModel.IsDebugLock)
                {
                    tCDat.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                }
                else
                {
                    tCDat.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }

                ConfigData = tCDat.ToArray();
            }

            //program Data1
            HexRecordList = new List<string>();
            // Record state is reset before the slot sections; records from every section, config
            // included, go into one list.
            MyDataBuf = null;
            waddress = 0;
            MyRecord = null;
            bytes_of_record = 16;
            // Slot 1 for SPC1068; a slot with no loaded image is skipped.
            if (_devicename == "SPC1068_Platform")
            {
                if (DownloadData1 != null)
                {
                    // A binary slot 1 must have 0x00020000 typed as its start; an empty box or any
                    // other value is refused.
                    if (ViewModel.File1IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile1StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile1StartAddr.Text.Trim(), 16);
                        if (start_address != 0x00020000)
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                    }
                    // Slot 1 records always go at 0x00020000, whatever start the HEX file gave;
                    // the parsed start reaches only the config block.
                    start_address = 0x00020000;

                    byte_cnt = (UInt32)DownloadData1.Length;

                    // An Intel HEX type-04 record whose two data bytes are the address's upper 16
                    // bits, high byte first; for 0x00020000 they are 00 02. The data records that
                    // follow carry only the low 16 bits.
                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    // The low 16 bits start the record offset, 0x0000 here.
                    waddress = (UInt16)start_address;

                    // No page records are emitted in this loop. A range-checked HEX slot 1 is at
                    // most 0xC000 bytes after padding, so its offsets stay below 0x10000 when
                    // starting from 0x0000.
                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData1[i * bytes_of_record + j];
                        }
                        // A type-0 data record with 16 bytes at the current offset; the offset
                        // then moves on by 16.
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData1[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // Slot 1 for SPC1168/SPC2168, encrypted when EnableEncrypts[0] is set.
                if (DownloadData1 != null)
                {
                    byte[] EncryptDownloadData = null;
                    // Binary slots take the typed hex address; HEX slots take the start
                    // AnalyzeFile read.
                    if (ViewModel.File1IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile1StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        // Convert.ToUInt32 with base 16 throws on text it cannot parse, ending the
                        // export in the catch.
                        start_address = Convert.ToUInt32(ProgramFile1StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress1;
                    }

                    // EnableEncrypts[0] governs slot 1, and slots 2–4 use indices 1–3. All slots
                    // share EncryptKeys, but each CalculateEncryptData call draws its own IV.
                    if (SPC1168PlatformviewModel.EnableEncrypts[0])
                    {
                        EncryptDownloadData = CalculateEncryptData(DownloadData1, SPC1168PlatformviewModel.EncryptKeys);
                    }
                    else
                    {
                        EncryptDownloadData = DownloadData1;
                    }

                    // The record count comes from the bytes actually written; encrypted output is
                    // 512 bytes longer than the image.
                    byte_cnt = (UInt32)EncryptDownloadData.Length;

                    // First type-04 record, for the page that holds start_address; 0x10000000
                    // gives the data bytes 10 00.
                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    // waddress is the 16-bit offset inside the current page, while
                    // record_start_address tracks the full address so page crossings can be
                    // detected.
                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        // When the full address reaches a new 64 KiB page, a type-04 record for
                        // that page precedes the next data record, and the UInt16 offset wraps to
                        // 0 at the same step. Example: 64 bytes from 0x1000FFE0 give records at
                        // FFE0 and FFF0, then page record 10 01 and a record at offset 0000. The i
                        // > 0 test skips the page already announced before the loop.
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = EncryptDownloadData[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = EncryptDownloadData[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // SPC1169 slot 1 follows the SPC1168 path without encryption: the typed address
                // for a binary file, the parsed start for HEX, and page records at each 64 KiB
                // crossing.
                if (DownloadData1 != null)
                {
                    if (ViewModel.File1IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile1StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile1StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress1;
                    }

                    byte_cnt = (UInt32)DownloadData1.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        // Same page-crossing rule as the SPC1168 slots; a HEX image from
                        // 0x1000FFF0 gets page record 10 01 before its second data record.
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData1[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData1[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }

            //program Data2
            if (_devicename == "SPC1068_Platform")
            {
                // Unlike slot 1, SPC1068 slots 2–4 use their own start: the typed address for a
                // binary file, which replaces the 0x1FFF8000 AnalyzeFile stored, or the parsed
                // start for HEX. They also emit page records at 64 KiB crossings.
                if (DownloadData2 != null)
                {
                    if (ViewModel.File2IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile2StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile2StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress2;
                    }

                    byte_cnt = (UInt32)DownloadData2.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        // A page record comes before the first data record in each new 64 KiB
                        // page, with the offset wrapping to 0 at the same step.
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData2[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData2[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // Slot 2 for SPC1168/SPC2168, handled like slot 1 but encrypted when
                // EnableEncrypts[1] is set.
                if (DownloadData2 != null)
                {
                    byte[] EncryptDownloadData = null;
                    if (ViewModel.File2IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile2StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile2StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress2;
                    }

                    // Index 1 selects slot 2's encryption flag; the keys are the same as for every
                    // other slot.
                    if (SPC1168PlatformviewModel.EnableEncrypts[1])
                    {
                        EncryptDownloadData = CalculateEncryptData(DownloadData2, SPC1168PlatformviewModel.EncryptKeys);
                    }
                    else
                    {
                        EncryptDownloadData = DownloadData2;
                    }

                    // Counted after encryption, so an encrypted 1024-byte image gives 1536 bytes,
                    // or 96 records.
                    byte_cnt = (UInt32)EncryptDownloadData.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = EncryptDownloadData[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = EncryptDownloadData[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // Slot 2 for SPC1169: typed or parsed start, no encryption, page records at
                // crossings.
                if (DownloadData2 != null)
                {
                    if (ViewModel.File2IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile2StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile2StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress2;
                    }

                    byte_cnt = (UInt32)DownloadData2.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData2[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData2[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }

            //program Data3
            if (_devicename == "SPC1068_Platform")
            {
                // Slot 3 for SPC1068, with the same rules as slot 2: an address per file type and
                // page records at crossings.
                if (DownloadData3 != null)
                {
                    if (ViewModel.File3IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile3StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile3StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress3;
                    }

                    byte_cnt = (UInt32)DownloadData3.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData3[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData3[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // Slot 3 for SPC1168/SPC2168, encrypted when EnableEncrypts[2] is set.
                if (DownloadData3 != null)
                {
                    byte[] EncryptDownloadData = null;
                    if (ViewModel.File3IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile3StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile3StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress3;
                    }

                    // Index 2 selects slot 3's encryption flag.
                    if (SPC1168PlatformviewModel.EnableEncrypts[2])
                    {
                        EncryptDownloadData = CalculateEncryptData(DownloadData3, SPC1168PlatformviewModel.EncryptKeys);
                    }
                    else
                    {
                        EncryptDownloadData = DownloadData3;
                    }

                    byte_cnt = (UInt32)EncryptDownloadData.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = EncryptDownloadData[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = EncryptDownloadData[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // Slot 3 for SPC1169, unencrypted.
                if (DownloadData3 != null)
                {
                    if (ViewModel.File3IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile3StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile3StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress3;
                    }

                    byte_cnt = (UInt32)DownloadData3.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData3[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData3[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }

            //program Data4
            if (_devicename == "SPC1068_Platform")
            {
                // Slot 4 for SPC1068, the last program section before the config block on this
                // platform.
                if (DownloadData4 != null)
                {
                    if (ViewModel.File4IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile4StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile4StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress4;
                    }

                    byte_cnt = (UInt32)DownloadData4.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData4[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData4[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // Slot 4 for SPC1168/SPC2168, encrypted when EnableEncrypts[3] is set; its records
                // come before the OTP section.
                if (DownloadData4 != null)
                {
                    byte[] EncryptDownloadData = null;
                    if (ViewModel.File4IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile4StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile4StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress4;
                    }

                    // Index 3 selects slot 4's encryption flag.
                    if (SPC1168PlatformviewModel.EnableEncrypts[3])
                    {
                        EncryptDownloadData = CalculateEncryptData(DownloadData4, SPC1168PlatformviewModel.EncryptKeys);
                    }
                    else
                    {
                        EncryptDownloadData = DownloadData4;
                    }

                    byte_cnt = (UInt32)EncryptDownloadData.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = EncryptDownloadData[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = EncryptDownloadData[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // Slot 4 for SPC1169, unencrypted; the config block follows directly.
                if (DownloadData4 != null)
                {
                    if (ViewModel.File4IsBinaryFile)
                    {
                        if (String.IsNullOrEmpty(ProgramFile4StartAddr.Text))
                        {
                            PrintInfo(InfoBarSeverity.Error, "Address Error!");
                            return;
                        }
                        start_address = Convert.ToUInt32(ProgramFile4StartAddr.Text.Trim(), 16);
                    }
                    else
                    {
                        start_address = CodeStartAddress4;
                    }

                    byte_cnt = (UInt32)DownloadData4.Length;

                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(start_address >> 24);
                    MyDataBuf[1] = (byte)(start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    waddress = (UInt16)start_address;
                    UInt32 record_start_address = start_address;

                    for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
                    {
                        if (((record_start_address & 0xFFFF) == 0) && i > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            MyDataBuf[j] = DownloadData4[i * bytes_of_record + j];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        waddress = (UInt16)(waddress + bytes_of_record);
                        record_start_address = record_start_address + bytes_of_record;
                    }

                    if (((byte_cnt % bytes_of_record) != 0))
                    {
                        if (((record_start_address & 0xFFFF) == 0) && (byte_cnt / bytes_of_record) > 0)
                        {
                            MyDataBuf = new byte[2];
                            MyDataBuf[0] = (byte)(record_start_address >> 24);
                            MyDataBuf[1] = (byte)(record_start_address >> 16);
                            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                            HexRecordList.Add(MyRecord.ToString());
                        }

                        UInt32 n = (byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            MyDataBuf[i] = DownloadData4[(byte_cnt - n + i)];
                        }

                        MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }

            //program OTP Data
            if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // OTP records start at the file's address (typed for a .bin) and are never encrypted. No boundary
                // record is emitted; a range-checked HEX OTP image lies in the 512-byte window
                // 0x11000400–0x110005FF, inside one 64 KiB page. The short tail record covers
                // lengths that are a multiple of 4 but not of 16: 20 bytes give one 16-byte record
                // and one 4-byte record.
                if (OTPData != null && OTPData.Length != 0)
                {
                    // A binary OTP file uses the address typed in OTPFileStartAddr, parsed as hex,
                    // and unparsable text throws into the catch. A HEX OTP file uses the start
                    // that ExtractDataFromHexFile returned.
                    UInt32 OTP_start_address = ViewModel.OTPFileisBinaryFile ? Convert.ToUInt32(OTPFileStartAddr.Text.Trim(), 16) : CodeStartAddressOTP;
                    UInt32 OTP_byte_cnt = (UInt32)(OTPData.Length);
                    MyDataBuf = new byte[2];
                    MyDataBuf[0] = (byte)(OTP_start_address >> 24);
                    MyDataBuf[1] = (byte)(OTP_start_address >> 16);
                    MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
                    HexRecordList.Add(MyRecord.ToString());

                    UInt16 OTP_waddress = (UInt16)OTP_start_address;
                    // The record size is set back to 16 before the OTP and config loops.
                    bytes_of_record = 16;
                    for (Int32 i = 0; i < (OTP_byte_cnt / bytes_of_record); i++)
                    {
                        MyDataBuf = new byte[bytes_of_record];
                        for (Int32 j = 0; j < bytes_of_record; j++)
                        {
                            Int32 index = i * (Int32)bytes_of_record + j;
                            MyDataBuf[j] = OTPData[index];
                        }
                        MyRecord = new MY_HexRecord((byte)bytes_of_record, OTP_waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                        OTP_waddress = (UInt16)(OTP_waddress + bytes_of_record);
                    }

                    if (((OTP_byte_cnt % bytes_of_record) != 0))
                    {
                        UInt32 n = (OTP_byte_cnt % bytes_of_record);
                        MyDataBuf = new byte[n];
                        for (Int32 i = 0; i < n; i++)
                        {
                            Int32 index = (Int32)(OTP_byte_cnt - n + i);
                            MyDataBuf[i] = OTPData[index];
                        }

                        MyRecord = new MY_HexRecord((byte)n, OTP_waddress, 0, MyDataBuf);
                        HexRecordList.Add(MyRecord.ToString());
                    }
                }
            }

            //program Config Data
            if (_devicename == "SPC1068_Platform")
            {
                // SPC1068 writes its 68-byte block at 0x80001000 as four 16-byte records and one
                // 4-byte record.
                start_address = 0x80001000;
                byte_cnt = 68;
            }
            else if (_devicename == "SPC1168_Platform" || _devicename == "SPC2168_Platform")
            {
                // SPC1168/SPC2168 write 512 bytes at 0x11000600 as 32 records ending at
                // 0x110007FF.
                start_address = 0x11000600;
                byte_cnt = (UInt32)ConfigData.Length;
            }
            else if (_devicename == "SPC1169_Platform")
            {
                // SPC1169 writes at 0x1001FFF0; a 16-byte block from an 8-byte password is one
                // record.
                start_address = 0x1001FFF0;
                byte_cnt = (UInt32)ConfigData.Length;
            }

            // One page record covers the whole config block. The blocks stay within that page:
            // offsets 0x1000–0x1043 for SPC1068, 0x0600–0x07FF for SPC1168/SPC2168 and
            // 0xFFF0–0xFFFF for a 16-byte SPC1169 block.
            MyDataBuf = new byte[2];
            MyDataBuf[0] = (byte)(start_address >> 24);
            MyDataBuf[1] = (byte)(start_address >> 16);
            MyRecord = new MY_HexRecord(0x02, 0x0000, 4, MyDataBuf);
            HexRecordList.Add(MyRecord.ToString());

            waddress = (UInt16)start_address;
            bytes_of_record = 16;
            for (Int32 i = 0; i < (byte_cnt / bytes_of_record); i++)
            {
                MyDataBuf = new byte[bytes_of_record];
                for (Int32 j = 0; j < bytes_of_record; j++)
                {
                    Int32 index = i * (Int32)bytes_of_record + j;
                    MyDataBuf[j] = ConfigData[index];
                }
                MyRecord = new MY_HexRecord((byte)bytes_of_record, waddress, 0, MyDataBuf);
                HexRecordList.Add(MyRecord.ToString());
                waddress = (UInt16)(waddress + bytes_of_record);
            }

            // The remainder becomes a tail record; SPC1068's 68 bytes leave 68 % 16 = 4 bytes at
            // offset 0x1040.
            if (((byte_cnt % bytes_of_record) != 0))
            {
                UInt32 n = (byte_cnt % bytes_of_record);
                MyDataBuf = new byte[n];
                for (Int32 i = 0; i < n; i++)
                {
                    Int32 index = (Int32)(byte_cnt - n + i);
                    MyDataBuf[i] = ConfigData[index];
                }

                MyRecord = new MY_HexRecord((byte)n, waddress, 0, MyDataBuf);
                HexRecordList.Add(MyRecord.ToString());
            }

            // A type-01 end-of-file record with no data closes the file.
            MyRecord = new MY_HexRecord(0x00, 0x0000, 0x01, null);
            HexRecordList.Add(MyRecord.ToString());

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Hex File(*.hex)|*.hex;*.HEX";
            // The default name is Production_ followed by slot 1's file name without its
            // extension.
            saveFileDialog.FileName = "Production_" + Path.GetFileNameWithoutExtension(ProgramFile1Path.Text) + ".hex";
            // Cancelling discards the built records; nothing is written and no message is shown.
            if (saveFileDialog.ShowDialog() != true)
                return;

            string targetFilePath = saveFileDialog.FileName;

            if (String.IsNullOrEmpty(targetFilePath))
            {
                return;
            }

            // FileMode.Create replaces an existing file; each record goes on its own line in list
            // order.
            FileStream fs = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            for (Int32 index = 0; index < HexRecordList.Count; index++)
            {
                sw.WriteLine(HexRecordList[index]);
            }
            // Buffered lines are flushed before closing, and the success message is shown only
            // after the file is closed.
            sw.Flush();
            sw.Close();
            fs.Close();
            PrintInfo(InfoBarSeverity.Success, "Generate Ok.");
        }
        catch (Exception error)
        {
            // Any exception during the build or the write, such as unparsable address text or a
            // file that cannot be opened, ends here with a generic message.
            PrintInfo(InfoBarSeverity.Error, "Generate Fail.");
        }
    }
}
