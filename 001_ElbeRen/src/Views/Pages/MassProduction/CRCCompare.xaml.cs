/*
 * Compares a HEX file with the chip's memory. The button handler parses the file into blocks and
 * checks that the port is open. CompareBlocks then runs on a pool thread: it takes the shared
 * download lock, enters direct mode, reads each block back through ReadTargetData, prints both
 * CRC32 values and sends the exit frame. Messages reach the text box through the dispatcher, and
 * the Check button stays disabled until the comparison ends.
 */
using System.Windows;
using ElbeRen.Boot;
using ElbeRen.FileParse;
using ElbeRen.FuncStatus;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;
using ElbeRen.Views.Windows;
using Microsoft.Win32;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// Checks the target chip's data against a HEX file: each data block of the file is read back from the
    /// chip in direct mode (0x11 read frames, as the firmware update reads back) and the CRC32 of both is
    /// compared.
    /// </summary>
    public partial class CRCCompare : Window
    {
        /// <summary>
        /// 256 is the largest packet a read frame can ask for, because its length byte carries the
        /// length minus one (0xFF for 256).
        /// </summary>
        private const int PacketSize = 256;

        public CRCCompare(string chip)
        {
            InitializeComponent();

            Title = "Check CRC - " + chip;
        }

        private async void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Hex Files (*.hex)|*.hex;*.HEX";
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            // Cleared before parsing, so an error message does not appear below an earlier result.
            ResultText.Text = string.Empty;
            CptResult cptRst = FlashFile.ExtractBlockDataFromHexFile(openFileDialog.FileName, out IList<DataBlock> blocks);
            if (cptRst.ErrorOccurred || blocks == null)
            {
                PrintMesg("Extract Hex file error.");
                return;
            }
            if (!MainWindow.deviceManager.IsDeviceOpen(MainWindow.deviceManager.CurrentDeviceName))
            {
                PrintMesg("Please open the serial port!");
                return;
            }

            // The button is disabled across the await. The continuation runs back on the UI
            // thread, so it can re-enable the button there. CompareBlocks catches its own
            // exceptions, so this line is always reached.
            CheckButton.IsEnabled = false;
            await Task.Run(() => CompareBlocks(blocks));
            CheckButton.IsEnabled = true;
        }

        private void PrintMesg(string mesg)
        {
            // Invoke is needed because CompareBlocks calls this from the pool thread.
            Dispatcher.Invoke(() => ResultText.Text += mesg + "\n");
        }

        private void CompareBlocks(IList<DataBlock> blocks)
        {
            // TryEnter gives up at once while another transfer holds the lock, instead of waiting
            // for it. Returning before the try keeps Monitor.Exit from running without the lock.
            if (!Monitor.TryEnter(SerialPortClass.downloadLocker))
            {
                PrintMesg("Please wait current downloading process complete!");
                return;
            }

            try
            {
                // The flag is set under rcvEventLocker and cleared in the finally, so every return
                // path and any exception clear it again.
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = true;
                }

                if (Progress.EnterDirectMode() == FunctionStatus.FuncStatus.ERROR)
                {
                    PrintMesg("Enter Direct Mode error.");
                    return;
                }
                // Drops whatever is still buffered before the first read frame goes out.
                SerialPortClass.FlushSerialPortBuffers();

                bool allMatch = true;
                foreach (DataBlock block in blocks)
                {
                    byte[] targetData = ReadTargetData(block.Address, block.Data.Length);
                    if (targetData == null)
                    {
                        PrintMesg("Read 0x" + block.Address.ToString("X8") + " - 0x11 No ACK or no data");
                        return;
                    }
                    uint fileCrc = DataStructure.do_crc32(block.Data, (uint)block.Data.Length, 0xEDB88320);
                    uint targetCrc = DataStructure.do_crc32(targetData, (uint)targetData.Length, 0xEDB88320);
                    // &= keeps the loop going after a mismatch, so every block still gets its
                    // line.
                    allMatch &= fileCrc == targetCrc;
                    PrintMesg("0x" + block.Address.ToString("X8") + " (" + block.Data.Length + " bytes): file 0x" + fileCrc.ToString("X8")
                              + ", target 0x" + targetCrc.ToString("X8") + ((fileCrc == targetCrc) ? " - same" : " - DIFFERENT"));
                }

                // Reached only when every block was read back; a failed read returns before this
                // point.
                if (SerialPortClass.Dispatch(new byte[] { 0x99, 0x66 }, 2000) != (byte)Responses.ACK)
                {
                    PrintMesg("Exit - 0x99 No ACK");
                    return;
                }
                PrintMesg(allMatch ? "CRC Check Ok." : "CRC Check Fail.");
            }
            catch (Exception exc)
            {
                PrintMesg("Error details: " + exc.Message);
            }
            finally
            {
                lock (SerialPortClass.rcvEventLocker)
                {
                    SerialPortClass.isFilterDataReceivedEvent = false;
                }
                Monitor.Exit(SerialPortClass.downloadLocker);
            }
        }

        /// <summary>
        /// Reads length bytes from address on, in packets of up to 256 bytes: 11 EE, then the address
        /// (little-endian), the packet length - 1 and their checksum, then the data. Null when a frame is not
        /// acknowledged or the data does not come within 2 s.
        /// </summary>
        private static byte[] ReadTargetData(uint address, int length)
        {
            List<byte> data = new List<byte>();
            while (data.Count < length)
            {
                // Example: a 600-byte block gives packets of 256, 256 and 88 bytes, with length
                // bytes 0xFF, 0xFF and 0x57. The address grows by 0x100 after each full packet.
                int packetLength = Math.Min(PacketSize, length - data.Count);
                if (SerialPortClass.Dispatch(new byte[] { 0x11, 0xEE }, 2000) != (byte)Responses.ACK)
                {
                    return null;
                }

                List<byte> frame = new List<byte>(BitConverter.GetBytes(address));
                frame.Add((byte)(packetLength - 1));
                // The checksum covers the four address bytes and the length byte; the tests show
                // it is their XOR.
                frame.Add(DataStructure.CalculateChecksum(frame.ToArray()));
                if (SerialPortClass.Dispatch(frame.ToArray(), 2000) != (byte)Responses.ACK)
                {
                    return null;
                }

                byte[] packet = SerialPortClass.ReadBytes(packetLength, 2000);
                if (packet == null)
                {
                    return null;
                }

                data.AddRange(packet);
                address += (uint)packetLength;
            }
            return data.ToArray();
        }
    }
}
