// Stand-in for the programming tool and the chip's bootloader: a plain device that answers, on
// one end of a serial line, the frames that ElbeRen's non-UI code (Boot.Progress, FirmwareErase)
// and FirmwareProgramSPC1168/1169Platform send, keeping what is written so that it can be read
// back. It is no model of the real hardware: it holds one memory for every session.
//
// Frames: a command is its byte and the complement (0x31 0xCE); 0x7F alone is the sync. Every
// step is answered with ACK 0x79 or NACK 0x1F. Addresses are 4 bytes little-endian and a checksum
// byte (XOR of the four); a data frame is [count - 1][data][XOR of both].
//   7F            sync (loader)                    -> 79
//   03 FC         read protection                  -> 79, 04 [00 | 01 protected] AA BB 55 66 79
//   31 CE         write memory: addr, data frame   -> 79 after each frame
//   11 EE         read memory: addr, [count - 1], XOR of those 5 -> 79, 79, the bytes (FF where
//                 nothing was written)
//   43 BC         erase: FF 00 (global)            -> 79, 79 (memory emptied)
//   51 AE         tool volume                      -> 79
//   5A A5 / 5B A4 enter download / direct mode     -> 79
//   61 9E         project list                     -> 79, length u16 LE, per project 24 bytes:
//                 region address u32 LE + name, 20 bytes
//   45 BA         erase project: addr              -> 79, 79 (NACK for an unknown region)
//   99 66         leave the mode                   -> 79
// In download mode a 28-byte project info record written to address 0 stores a project in the
// first free slot i, with region address 0x00100000 * (1 + i); a name already stored is refused.
// A test may mark cells whose writes are acknowledged but not kept (StuckCells), or cut every read
// reply short (ReadReplyShortBy).
using System.Diagnostics;
using System.Text;

namespace DeviceStandIn
{
    public class Device : IDisposable
    {
        private const byte ACK = 0x79;
        private const byte NACK = 0x1F;
        private const int FrameTimeoutMs = 2000;
        private const int ProjectInfoLength = 28;
        private const int ProjectNameLength = 20;

        /// <summary>
        /// What was written, by address; read by the tests once a session has ended.
        /// </summary>
        public readonly Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();

        public readonly HashSet<uint> StuckCells = new HashSet<uint>();

        public int ReadReplyShortBy;

        private readonly bool protection;
        private readonly List<byte[]> projects = new List<byte[]>();
        private readonly System.IO.Ports.SerialPort port;
        private Thread thread;
        private volatile bool stopping;
        private bool downloadMode;

        public Device(string portName, bool protection)
        {
            this.protection = protection;
            port = new System.IO.Ports.SerialPort(portName, 115200);
        }

        public void Start()
        {
            port.Open();
            port.DiscardInBuffer();
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            stopping = true;
            thread?.Join();
            port.Close();
        }

        private void Run()
        {
            while (!stopping)
            {
                byte[] command = Receive(1, 100);
                if (command != null)
                {
                    Handle(command[0]);
                }
            }
        }

        private void Handle(byte first)
        {
            if (first == 0x7F)
            {
                downloadMode = false;
                Send(ACK);
                return;
            }

            byte[] second = Receive(1, FrameTimeoutMs);
            if (second == null)
            {
                return;
            }
            if ((byte)(first ^ second[0]) != 0xFF)
            {
                Send(NACK);
                return;
            }

            switch (first)
            {
                case 0x03:
                    Send(ACK, 0x04, (byte)(protection ? 0x01 : 0x00), 0xAA, 0xBB, 0x55, 0x66, ACK);
                    break;
                case 0x31:
                    Send(ACK);
                    WriteMemory();
                    break;
                case 0x11:
                    Send(ACK);
                    ReadMemory();
                    break;
                case 0x43:
                    Send(ACK);
                    byte[] erase = Receive(2, FrameTimeoutMs);
                    if (erase != null && erase[0] == 0xFF && erase[1] == 0x00)
                    {
                        Memory.Clear();
                        Send(ACK);
                    }
                    else if (erase != null)
                    {
                        Send(NACK);
                    }
                    break;
                case 0x45:
                    Send(ACK);
                    EraseProject();
                    break;
                case 0x51:
                    Send(ACK);
                    break;
                case 0x5A:
                    downloadMode = true;
                    Send(ACK);
                    break;
                case 0x5B:
                case 0x99:
                    downloadMode = false;
                    Send(ACK);
                    break;
                case 0x61:
                    SendProjectList();
                    break;
                default:
                    Send(NACK);
                    break;
            }
        }

        private void WriteMemory()
        {
            uint? address = ReceiveAddress();
            if (address == null)
            {
                return;
            }
            Send(ACK);

            byte[] count = Receive(1, FrameTimeoutMs);
            byte[] rest = (count == null) ? null : Receive(count[0] + 2, FrameTimeoutMs);
            if (rest == null)
            {
                return;
            }
            byte[] data = rest.Take(count[0] + 1).ToArray();
            if ((byte)(count[0] ^ Xor(data)) != rest[^1])
            {
                Send(NACK);
                return;
            }

            if (downloadMode && address == 0 && data.Length == ProjectInfoLength && !StoreProject(data))
            {
                Send(NACK);
                return;
            }
            for (int i = 0; i < data.Length; i++)
            {
                if (!StuckCells.Contains(address.Value + (uint)i))
                {
                    Memory[address.Value + (uint)i] = data[i];
                }
            }
            Send(ACK);
        }

        private void ReadMemory()
        {
            byte[] frame = Receive(6, FrameTimeoutMs);
            if (frame == null)
            {
                return;
            }
            if (Xor(frame.Take(5).ToArray()) != frame[5])
            {
                Send(NACK);
                return;
            }

            uint address = BitConverter.ToUInt32(frame, 0);
            byte[] reply = new byte[frame[4] + 2 - ReadReplyShortBy];
            reply[0] = ACK;
            for (int i = 1; i < reply.Length; i++)
            {
                reply[i] = Memory.TryGetValue(address + (uint)(i - 1), out byte value) ? value : (byte)0xFF;
            }
            Send(reply);
        }

        /// <summary>
        /// False when a project of that name is already stored.
        /// </summary>
        private bool StoreProject(byte[] projectInfo)
        {
            byte[] name = projectInfo.Skip(4).Take(ProjectNameLength).ToArray();
            if (projects.Any(p => p != null && p.SequenceEqual(name)))
            {
                return false;
            }
            int slot = projects.IndexOf(null);
            if (slot < 0)
            {
                projects.Add(name);
            }
            else
            {
                projects[slot] = name;
            }
            return true;
        }

        private void EraseProject()
        {
            uint? address = ReceiveAddress();
            if (address == null)
            {
                return;
            }
            int slot = (int)(address.Value / 0x00100000) - 1;
            if (address.Value % 0x00100000 != 0 || slot < 0 || slot >= projects.Count || projects[slot] == null)
            {
                Send(NACK);
                return;
            }
            projects[slot] = null;
            Send(ACK);
        }

        private void SendProjectList()
        {
            List<byte> entries = new List<byte>();
            for (int slot = 0; slot < projects.Count; slot++)
            {
                if (projects[slot] != null)
                {
                    entries.AddRange(BitConverter.GetBytes((uint)(0x00100000 * (slot + 1))));
                    entries.AddRange(projects[slot]);
                }
            }
            List<byte> reply = new List<byte> { ACK };
            reply.AddRange(BitConverter.GetBytes((ushort)entries.Count));
            reply.AddRange(entries);
            Send(reply.ToArray());
        }

        /// <summary>
        /// Reads a 4-byte little-endian address and its XOR byte; answers NACK and gives null when
        /// the checksum is wrong, and null when the frame does not come.
        /// </summary>
        private uint? ReceiveAddress()
        {
            byte[] frame = Receive(5, FrameTimeoutMs);
            if (frame == null)
            {
                return null;
            }
            if (Xor(frame.Take(4).ToArray()) != frame[4])
            {
                Send(NACK);
                return null;
            }
            return BitConverter.ToUInt32(frame, 0);
        }

        private static byte Xor(byte[] bytes)
        {
            byte x = 0;
            foreach (byte b in bytes)
            {
                x ^= b;
            }
            return x;
        }

        private void Send(params byte[] bytes)
        {
            port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Exactly count bytes, or null when they have not all come within timeoutMs.
        /// </summary>
        private byte[] Receive(int count, int timeoutMs)
        {
            byte[] data = new byte[count];
            int received = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (received < count)
            {
                int waiting = port.BytesToRead;
                if (waiting > 0)
                {
                    received += port.Read(data, received, Math.Min(waiting, count - received));
                }
                else if (watch.ElapsedMilliseconds >= timeoutMs || stopping)
                {
                    return null;
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            return data;
        }
    }
}
