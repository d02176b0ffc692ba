using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ElbeRen.GenDataStruct;

namespace ElbeRen.SerialPort
{
    /// <summary>
    /// The program's one serial port, its settings and the command/reply exchange on it.
    /// </summary>
    public static class SerialPortClass
    {
        /// <summary>
        /// Written in full: inside ElbeRen.* the simple name SerialPort is this namespace.
        /// </summary>
        public static System.IO.Ports.SerialPort currentPort = new System.IO.Ports.SerialPort();

        /// <summary>
        /// Edited by the SerialPortSetting dialog and copied into currentPort on every open.
        /// </summary>
        public static SerialGlobalSetting serialGlobalSetting = new SerialGlobalSetting();

        /// <summary>
        /// Held for a whole transfer so that only one runs at a time.
        /// </summary>
        public static readonly object downloadLocker = new object();

        /// <summary>
        /// Taken around every change of isFilterDataReceivedEvent.
        /// </summary>
        public static readonly object rcvEventLocker = new object();

        /// <summary>
        /// True while a transfer reads its replies straight from the port.
        /// </summary>
        public static bool isFilterDataReceivedEvent = false;

        /// <summary>
        /// Returned by Dispatch when no reply comes in time (the NACK byte of this protocol family).
        /// </summary>
        private const byte NACK = 0x1F;

        /// <summary>
        /// Drops whatever waits in the receive and transmit buffers before a session.
        /// </summary>
        public static void FlushSerialPortBuffers()
        {
            currentPort.DiscardInBuffer();
            currentPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Writes one frame and returns the single reply byte, or NACK when none comes within
        /// timeoutMs. Only that byte is taken: any bytes after it stay for the caller to read.
        /// </summary>
        public static byte Dispatch(byte[] frame, int timeoutMs)
        {
            currentPort.Write(frame, 0, frame.Length);
            byte[] reply = ReadBytes(1, timeoutMs);
            return (reply == null) ? NACK : reply[0];
        }

        /// <summary>
        /// As Dispatch, and after an ACK (0x79) it reads a 2-byte little-endian length and then that
        /// many payload bytes, which it adds to reply. A payload that does not arrive within
        /// timeoutMs gives NACK.
        /// </summary>
        public static byte Dispatch(byte[] frame, ref List<byte> reply, int timeoutMs)
        {
            byte ack = Dispatch(frame, timeoutMs);
            if (ack != (byte)Responses.ACK)
            {
                return ack;
            }

            byte[] length = ReadBytes(2, timeoutMs);
            if (length == null)
            {
                return NACK;
            }

            byte[] payload = ReadBytes(length[0] | (length[1] << 8), timeoutMs);
            if (payload == null)
            {
                return NACK;
            }

            reply.AddRange(payload);
            return ack;
        }

        /// <summary>
        /// Reads exactly count bytes from currentPort, or returns null when they have not all come
        /// within timeoutMs.
        /// </summary>
        public static byte[] ReadBytes(int count, int timeoutMs)
        {
            byte[] data = new byte[count];
            int received = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (received < count)
            {
                int waiting = currentPort.BytesToRead;
                if (waiting > 0)
                {
                    received += currentPort.Read(data, received, Math.Min(waiting, count - received));
                }
                else if (watch.ElapsedMilliseconds >= timeoutMs)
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
