/*
 * Writes a firmware image into a target over the shared serial port, then reads it back to check
 * it. The image is zero-padded to whole 256-byte blocks, receive filtering is switched on and the
 * RTS and DTR lines are toggled. A fixed command sequence then runs: 0x7F, a 0x03 protection query
 * that must report every flag clear, one 0x31 write per block with a little-endian address and
 * checksum, and one 0x11 read per block. Each step must be acknowledged before the next is sent.
 * The finally block restores the port and turns filtering off on every exit, and only a
 * byte-for-byte match gives success.
 */
using ElbeRen.FileParse;
using System;
using System.Collections.Generic;
using System.Threading;
using ElbeRen.GenDataStruct;
using ElbeRen.SerialPort;

namespace ElbeRen.Firmware
{
    public class FirmwareProgramSPC1168Platform
    {
        /// <summary>
        /// Holds the padded image for the current call. It is static, so each call overwrites it,
        /// and when no padding is needed it refers to the caller's own array rather than a copy.
        /// </summary>
        private static byte[] FirmwareData=null;

        /// <summary>
        /// 本地升级过程
        /// </summary>
        public static string FirmwareUpdateProcess(uint address, byte[] firmwaredata)
        {
            CptResult result = new CptResult();

            // Set only by the final read-back comparison, so any early return leaves it false.
            bool IsProgramOk = false;

            //控制台输出
            string errMsg = string.Empty;

            try
            {
                uint addr = address;
                // Pads to the next multiple of 256 so every write and read block is full. For 1000
                // bytes, 1000 % 256 = 232, so 24 zero bytes are appended and the image becomes
                // 1024 bytes, which is four blocks.
                if ((firmwaredata.Length % 256) != 0)
                {
                    var append_length = firmwaredata.Length + (256 - (firmwaredata.Length % 256));
                    FirmwareData = new byte[append_length];
                    for (int i = 0; i < firmwaredata.Length; i++)
                    {
                        FirmwareData[i] = firmwaredata[i];
                    }
                    for (int i = firmwaredata.Length; i < append_length; i++)
                    {
                        FirmwareData[i] = 0;
                    }
                }
                else
                {
                    FirmwareData = firmwaredata;
                }

                // Raised here for the programming session and set back to 1 in the finally block.
                SerialPortClass.currentPort.ReceivedBytesThreshold = 32;

                //启封串口数据处理Event
                lock (SerialPortClass.rcvEventLocker)
                {
                    // Set under rcvEventLocker so the change does not interleave with other code
                    // holding that lock; it is cleared again in the finally block.
                    SerialPortClass.isFilterDataReceivedEvent = true;//启用串口处理事件
                }

                // RTS is held high for the whole session while DTR gets a 10 ms high pulse, and
                // the 450 ms wait passes before the first byte is sent.
                SerialPortClass.currentPort.RtsEnable = true;
                SerialPortClass.currentPort.DtrEnable = true;

                Thread.Sleep(10);//延时10毫秒
                SerialPortClass.currentPort.DtrEnable = false;
                Thread.Sleep(450);//延时450毫秒


                //根据命令，进行串口命令数据交互
                DataExtractor dataExtractor = new DataExtractor();
                UInt32 totalLen = (uint)FirmwareData.Length;//升级文件长度
                byte[] addr_buff = new byte[4];//4字节的地址
                byte[] cnt_buff = new byte[4];//4字节的长度
                byte[] sendBuff = null;// 发送数据
                byte ret = 0;
                int dataBlockSize = 256;//每次发送数据长度

                // The same block size is used for writing and for reading back, and the write
                // buffer is grown if it is smaller than one block.
                dataBlockSize = 256;
                // resize data buffer
                if (dataBlockSize > SerialPortClass.currentPort.WriteBufferSize) SerialPortClass.currentPort.WriteBufferSize = dataBlockSize;

                //数据缓存清空
                SerialPortClass.FlushSerialPortBuffers();

                #region CMD 0x7F可以是PC端发送，也可以TARGET发送
                //第1个命令：发送0x7F  //发送升级命令 
                sendBuff = new byte[] { 0X7F };
                // Each Dispatch call returns a response byte that must equal the ACK value; any
                // other byte ends the method with a message naming the step that failed.
                ret = SerialPortClass.Dispatch(sendBuff, 2000);
                if (ret != (byte)Responses.ACK)
                {
                    errMsg = "CMD '0x7F' No ACK";
                    return errMsg;
                }
                #endregion

                #region CMD 0x03: get protection enabled/disabled data(=AABB5566 when protection is disabled)
                try
                {
                    // Each command byte is followed by its bitwise complement: 0x03 ^ 0xFF = 0xFC,
                    // and in the same way 0x31 pairs with 0xCE and 0x11 with 0xEE below.
                    sendBuff = new byte[] { 0x03, 0xFC };
                    ret = SerialPortClass.Dispatch(sendBuff, 2000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "CMD '0x03' No ACK";
                        return errMsg;
                    }

                    // Polls every 5 ms for about 400 rounds, roughly 2 s, until exactly 7 bytes
                    // are waiting; a reply of any other length is never read and is reported as a
                    // time-out.
                    int TimeOut = 0;
                    int length = 7;//Read返回值的长度

                    byte[] data = new byte[length];
                    byte protectionDataLength = 0x04;//根据用户手册返回参数为AABB5566时，长度为0x04

                    //判断串口数据长度
                    while (SerialPortClass.currentPort.BytesToRead != length && TimeOut++ < 400) //一次读取的串口中超时时间为2秒
                    {
                        Thread.Sleep(5);
                    }

                    if (TimeOut >= 400)
                    {
                        //提示错误
                        errMsg = "CMD '0x03' Response Time-out!";
                        return errMsg;
                    }
                    //强制形式读取串口的值
                    SerialPortClass.currentPort.Read(data, 0, length);

                    // The 7-byte reply must end with ACK and start with the length 0x04. Byte [1]
                    // must then be zero, because the eight bit tests together reject any set bit,
                    // so 0x01 and 0x80 both stop programming.
                    if (data[length - 1] == (byte)Responses.ACK && data[0] == protectionDataLength)
                    {
                        //检测读保护功能 
                        //固件参数是AABB5566表示解除保护功能，现在显然是AABB5566，所以第[1]位都为0
                        if ((data[1] & 0x01) != 0 || (data[1] & 0x02) != 0 || (data[1] & 0x04) != 0 || (data[1] & 0x08) != 0
                            || (data[1] & 0x10) != 0 || (data[1] & 0x20) != 0 || (data[1] & 0x40) != 0
                            || (data[1] & 0x80) != 0)
                        {
                            errMsg = "Protection Function is Enabled...";
                            return errMsg;
                        }
                    }
                    else
                    {
                        //提示错误
                        errMsg = "CMD '0x03' Response Data not Valid!";
                        return errMsg;
                    }

                }
                catch (TimeoutException)
                {
                    // A TimeoutException from the blocking Read in this region gets its own
                    // message instead of reaching the outer catch.
                    errMsg = "Read Time-out!!!";
                    return errMsg;
                }
                #endregion

                #region 串口数据清空
                //清空读、写串口缓冲区
                if (SerialPortClass.currentPort.BytesToWrite > 0)
                    SerialPortClass.currentPort.DiscardOutBuffer();

                #endregion

                //发送数据,使用新的串口数据分析和发送算法
                dataExtractor = new DataExtractor();

                // Hands the whole padded image to the extractor; if it reports an error, nothing
                // has been written to the target yet.
                result = dataExtractor.Add(FirmwareData);

                if (result.ErrorOccurred)
                {
                    errMsg = "DataExtractor add data error!";
                    return errMsg;
                }

                byte SendDataCs = 0x00;

                // One pass writes one block: the 0x31 command, then the address frame, then the
                // data frame, each needing its own ACK. The data frame gets the longest wait, 10
                // s.
                while (dataExtractor.HasData())
                {
                    //发送'0x31'	//发送写内存命令
                    sendBuff = new byte[] { 0x31, 0xCE };
                    ret = SerialPortClass.Dispatch(sendBuff, 5000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "CMD '0x31' No ACK";

                        return errMsg;
                    }

                    //发送4个字节的地址
                    addr_buff[0] = (byte)(addr & 0x000000FF);
                    addr_buff[1] = (byte)((addr & 0x0000FF00) >> 8);
                    addr_buff[2] = (byte)((addr & 0x00FF0000) >> 16);
                    addr_buff[3] = (byte)((addr & 0xFF000000) >> 24);
                    // The address goes out least significant byte first, followed by its checksum,
                    // so 0x08001000 is sent as 00 10 00 08 and then the checksum of those four
                    // bytes.
                    SendDataCs = DataStructure.CalculateChecksum(addr_buff);
                    sendBuff = new byte[] { addr_buff[0], addr_buff[1], addr_buff[2], addr_buff[3], SendDataCs };

                    ret = SerialPortClass.Dispatch(sendBuff, 2000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "Address followed '0x31' CMD No ACK";
                        return errMsg;
                    }

                    //发送数据
                    List<byte> PacketData = new List<byte>();
                    byte[] bufData = dataExtractor.GetData((uint)dataBlockSize);
                    // The length byte is the block size minus one, so a 256-byte block is
                    // announced as 0xFF and still fits in one byte; the checksum covers the length
                    // byte and all data bytes.
                    PacketData.Add((byte)(bufData.Length - 1));
                    PacketData.AddRange(bufData);
                    var cs = DataStructure.CalculateChecksum(PacketData.ToArray());
                    PacketData.Add(cs);
                    //发送数据命令
                    ret = SerialPortClass.Dispatch(PacketData.ToArray(), 10000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "Data followed '0x31' CMD No ACK";
                        return errMsg;
                    }

                    // Advances by the number of bytes actually taken from the extractor, so the
                    // next block lands right after this one.
                    addr += (uint)bufData.Length;
                }

                // Read-back starts again from the caller's start address and covers the whole
                // padded length, including the padding.
                int remainingLength = FirmwareData.Length;
                int PacketLength = 0;
                List<byte> data_read = new List<byte>();
                addr = address;
                //读出数据
                do
                {
                    // Takes a full block or whatever is left; with the padded image every block is
                    // 256 bytes, so 1024 bytes take four reads.
                    PacketLength = (remainingLength > dataBlockSize) ? dataBlockSize : remainingLength;
                    byte[] data_buff = new byte[PacketLength];

                    //第4个命令：0x11 读内存数据
                    //发送命令
                    sendBuff = new byte[] { 0x11, 0xEE };
                    ret = SerialPortClass.Dispatch(sendBuff, 2000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "CMD '0x11' No ACK";
                        return errMsg;
                    }

                    List<byte> Data = new List<byte>();
                    //发4字节的数据地址（组合一帧数据）
                    addr_buff[0] = (byte)(addr & 0x000000FF);
                    addr_buff[1] = (byte)((addr & 0x0000FF00) >> 8);
                    addr_buff[2] = (byte)((addr & 0x00FF0000) >> 16);
                    addr_buff[3] = (byte)((addr & 0xFF000000) >> 24);
                    Data.AddRange(addr_buff);

                    //发送要读数据的长度
                    Data.Add((byte)(PacketLength - 1));

                    // The read request frame is the address (low byte first), then the length
                    // minus one, then a checksum over those five bytes.
                    SendDataCs = DataStructure.CalculateChecksum(Data.ToArray());
                    Data.Add(SendDataCs);


                    sendBuff = Data.ToArray();

                    ret = SerialPortClass.Dispatch(sendBuff, 2000);
                    if (ret != (byte)Responses.ACK)
                    {
                        errMsg = "Address followed '0x11' CMD No ACK";
                        return errMsg;
                    }

                    // Reads only once exactly this block's byte count is waiting; after about 2 s
                    // of 1 ms polls, a shorter or longer reply ends as a time-out.
                    int TimeOut = 0;
                    while (SerialPortClass.currentPort.BytesToRead != PacketLength && TimeOut++ < 2000)
                    {
                        Thread.Sleep(1);

                    }
                    if (TimeOut >= 2000)
                    {
                        errMsg = "CMD '0x11' Response Time-out!";
                        return errMsg;
                    }

                    SerialPortClass.currentPort.Read(data_buff, 0, PacketLength);

                    data_read.AddRange(data_buff);

                    // Address and remaining count move together, so the loop ends exactly when the
                    // padded length has been read.
                    addr += (uint)PacketLength;
                    remainingLength -= PacketLength;

                } while (remainingLength > 0);


                // Reached only when every block was written and read back with no failed
                // acknowledge; the program is good only if what was read back equals the image.
                IsProgramOk = data_read.SequenceEqual(FirmwareData);

            }
            catch (Exception ex)
            {
                // This string, like those from the early returns above, is fixed when the return
                // runs. The finally block still resets the port, but its later assignments to
                // errMsg do not change what the caller gets.
                errMsg = "Exception occurred when downloading. Details: " + ex.Message;
                return errMsg;
            }
            finally
            {
                try
                {

                    // Runs on every exit, whether success, early return or exception, and undoes
                    // the session settings: threshold back to 1, a 5 s read timeout, RTS low and
                    // two 10 ms DTR pulses.
                    SerialPortClass.currentPort.ReceivedBytesThreshold = 1;
                    //接收默认超时时间
                    SerialPortClass.currentPort.ReadTimeout = 5000;
                    SerialPortClass.currentPort.RtsEnable = false;
                    SerialPortClass.currentPort.DtrEnable = true;
                    Thread.Sleep(10);
                    SerialPortClass.currentPort.DtrEnable = false;
                    SerialPortClass.currentPort.DtrEnable = true;
                    Thread.Sleep(10);
                    SerialPortClass.currentPort.DtrEnable = false;

                    // This result reaches the caller only when the try block finishes without
                    // returning, that is, through the final return below.
                    if (IsProgramOk)
                    {
                        errMsg = "Firmware Program Ok.";
                    }
                    else
                    {
                        errMsg = "Firmware Program Fail.";
                    }
                }
                catch (Exception ex)
                {
                    // show the handled exceptions infor
                    errMsg = ex.Message;
                }

                //封存串口数据处理Event
                lock (SerialPortClass.rcvEventLocker)
                {
                    // Cleared even if resetting the port threw, because this lock sits outside the
                    // inner try.
                    SerialPortClass.isFilterDataReceivedEvent = false;//禁用串口处理事件
                }

            }

            // Returns "Firmware Program Ok." or "Firmware Program Fail." from the verification, or
            // the message of an exception raised while resetting the port.
            return errMsg;
        }
    }
}
