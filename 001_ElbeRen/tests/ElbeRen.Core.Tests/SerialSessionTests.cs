using DeviceStandIn;
using ElbeRen.Boot;
using ElbeRen.Firmware;
using ElbeRen.FuncStatus;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;
using Xunit;

namespace ElbeRen.Core.Tests
{
    /// <summary>
    /// The firmware session and the core's exchanges, over a pty pair against the
    /// device stand-in. They share SerialPortClass.currentPort, so they run one after another.
    /// </summary>
    public sealed class SerialSessionTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the pty pair exists before the
        /// port is opened on it.
        /// </summary>
        private readonly SerialLine line = new SerialLine();
        /// <summary>
        /// Stays null in the test without a device, hence the null-conditional call in Dispose.
        /// </summary>
        private Device device;

        public SerialSessionTests()
        {
            SerialPortClass.currentPort = new System.IO.Ports.SerialPort(line.HostPort, 115200);
            SerialPortClass.currentPort.Open();
        }

        public void Dispose()
        {
            SerialPortClass.currentPort.Close();
            device?.Dispose();
            line.Dispose();
        }

        private void StartDevice(bool protection)
        {
            device = new Device(line.DevicePort, protection);
            device.Start();
        }

        [Fact]
        public void UpdateFirmware_ErasesThenWritesThePaddedImageAndReadsItBack()
        {
            StartDevice(false);
            // A byte outside the image that the erase must clear; had it stayed, the Memory.Count
            // check below would see 769.
            device.Memory[0x20000000] = 0x55;
            // 600 is not a multiple of 256, so the last chunk is short and must be padded; i * 7 +
            // 1 keeps neighbouring bytes distinct.
            byte[] image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7 + 1)).ToArray();

            Assert.Equal("Firmware Erase Ok.", FirmwareErase.FirmwareEraseProcess());
            Assert.Equal("Firmware Program Ok.", FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, image));

            // 600 bytes go out as 256 + 256 + 88 and are padded with zeros to 768.
            Assert.Equal(768, device.Memory.Count);
            for (uint i = 0; i < 768; i++)
            {
                Assert.Equal(i < 600 ? image[i] : (byte)0, device.Memory[0x10000000 + i]);
            }
            // The session must leave SerialPortClass.isFilterDataReceivedEvent false when it
            // returns.
            Assert.False(SerialPortClass.isFilterDataReceivedEvent);
        }

        [Fact]
        public void UpdateFirmware_FailsWhenTheReadBackDiffersOrComesShort()
        {
            StartDevice(false);
            // Offset 0x105 (261) lies in the second 256-byte chunk; its write is acknowledged but
            // not kept, so the read-back returns FF there instead of 00.
            device.StuckCells.Add(0x10000105);
            Assert.Equal("Firmware Program Fail.", FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, new byte[512]));

            // Every read reply now lacks its last byte, so the reader waits for one that never
            // arrives and times out on command 0x11.
            device.ReadReplyShortBy = 1;
            Assert.Equal("CMD '0x11' Response Time-out!", FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, new byte[256]));
            Assert.False(SerialPortClass.isFilterDataReceivedEvent);
        }

        [Fact]
        public void UpdateFirmware_StopsWhenReadProtectionIsEnabled()
        {
            StartDevice(true);

            Assert.Equal("Protection Function is Enabled...", FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, new byte[300]));
            // Once protection is reported, nothing may have been written.
            Assert.Empty(device.Memory);
        }

        [Fact]
        public void UpdateFirmware_WithNoDeviceAnswering_ReportsNoAckToSync()
        {
            // Dispatch gets no reply within its time-out and returns a byte other than ACK.
            Assert.Equal("CMD '0x7F' No ACK", FirmwareProgramSPC1168Platform.FirmwareUpdateProcess(0x10000000, new byte[256]));

            // The erase reports a failure as text and never throws: its callers hold downloadLocker.
            SerialPortClass.currentPort.Close();
            // With the port closed, the failure surfaces as returned text rather than an
            // exception.
            Assert.StartsWith("Exception occurred when erasing.", FirmwareErase.FirmwareEraseProcess());
        }

        [Fact]
        public void ProjectList_IsCollectedAfterTheAckAndItsLength()
        {
            StartDevice(false);
            // A 28-byte project info record with the name at offset 4; written to address 0 in
            // download mode, the device stores it as a project.
            byte[] projectInfo = new byte[28];
            "demo.hex"u8.ToArray().CopyTo(projectInfo, 4);
            // The data frame is count - 1 (27), the 28 bytes, then the checksum of both, which the
            // device verifies as XOR.
            List<byte> dataFrame = new List<byte> { 27 };
            dataFrame.AddRange(projectInfo);
            dataFrame.Add(DataStructure.CalculateChecksum(dataFrame.ToArray()));
            List<byte> projects = new List<byte>();

            Assert.Equal(FunctionStatus.FuncStatus.OK, Progress.EnterDownloadMode());
            Assert.Equal(0x79, SerialPortClass.Dispatch(new byte[] { 0x31, 0xCE }, 2000));
            // Address 0 as four bytes followed by its XOR byte, which is also 0.
            Assert.Equal(0x79, SerialPortClass.Dispatch(new byte[] { 0, 0, 0, 0, 0 }, 2000));
            Assert.Equal(0x79, SerialPortClass.Dispatch(dataFrame.ToArray(), 2000));
            // The ACK and the two-byte length are not collected, so the 24 bytes left are exactly
            // one entry.
            Assert.Equal(0x79, SerialPortClass.Dispatch(new byte[] { 0x61, 0x9E }, ref projects, 5000));

            Assert.Equal(24, projects.Count);
            // The first free slot, 0, gives region address 0x00100000 * (1 + 0).
            Assert.Equal(0x00100000u, BitConverter.ToUInt32(projects.ToArray(), 0));
            // The 20 name bytes follow the 4-byte region address in each entry.
            Assert.Equal(projectInfo.Skip(4).Take(20), projects.Skip(4));
        }
    }
}
