using System;
using System.Collections.Generic;

namespace ElbeRen.GenDataStruct
{
    /// <summary>
    /// Checksums and the records sent to the programming tool.
    /// </summary>
    public static class DataStructure
    {
        /// <summary>
        /// Marker that starts every record stored on the tool, as in the pages' own records.
        /// </summary>
        private const uint RecordMarker = 0x000005FA;

        /// <summary>
        /// XOR of all bytes, the frame checksum of this bootloader protocol.
        /// </summary>
        public static byte CalculateChecksum(byte[] bytes)
        {
            byte checksum = 0;
            foreach (byte b in bytes)
            {
                checksum ^= b;
            }
            return checksum;
        }

        /// <summary>
        /// Reflected CRC-32 over the first length bytes with the given (reflected) polynomial,
        /// initial value 0xFFFFFFFF and final XOR 0xFFFFFFFF; with 0xEDB88320 this is the usual
        /// CRC-32.
        /// </summary>
        public static uint do_crc32(byte[] data, uint length, uint poly)
        {
            uint crc = 0xFFFFFFFF;
            for (uint i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ poly : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// The data info record (sent to tool address 0x12000000). No caller gives its layout; it is
        /// built by analogy with the pages' config record: marker, block count, then for each block
        /// its address, size and CRC32, then the CRC32 of everything before it, all u32
        /// little-endian.
        /// </summary>
        public static List<byte> GetDataInfoBytes(List<DataBlock> blocks)
        {
            List<byte> record = new List<byte>();
            record.AddRange(BitConverter.GetBytes(RecordMarker));
            record.AddRange(BitConverter.GetBytes((uint)blocks.Count));
            foreach (DataBlock block in blocks)
            {
                record.AddRange(BitConverter.GetBytes(block.Address));
                record.AddRange(BitConverter.GetBytes(block.DataSize));
                record.AddRange(BitConverter.GetBytes(do_crc32(block.Data, block.DataSize, 0xEDB88320)));
            }
            record.AddRange(BitConverter.GetBytes(do_crc32(record.ToArray(), (uint)record.Count, 0xEDB88320)));
            return record;
        }

        /// <summary>
        /// The OTP record (sent to tool address 0x13000000 or 0x13001000). No caller gives its
        /// layout; it is built by analogy with the pages' config record: marker, length, the OTP
        /// bytes, their CRC32, then the CRC32 of everything before it, all u32 little-endian.
        /// </summary>
        public static List<byte> GetOTPInfoBytes(byte[] otp)
        {
            List<byte> record = new List<byte>();
            record.AddRange(BitConverter.GetBytes(RecordMarker));
            record.AddRange(BitConverter.GetBytes((uint)otp.Length));
            record.AddRange(otp);
            record.AddRange(BitConverter.GetBytes(do_crc32(otp, (uint)otp.Length, 0xEDB88320)));
            record.AddRange(BitConverter.GetBytes(do_crc32(record.ToArray(), (uint)record.Count, 0xEDB88320)));
            return record;
        }
    }
}
