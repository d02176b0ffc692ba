using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeRen.GenDataStruct;

namespace ElbeRen.FileParse
{
    /// <summary>
    /// Reads user data from Intel HEX and binary files.
    /// </summary>
    public static class FlashFile
    {
        /// <summary>
        /// Parses an Intel HEX file (data, end-of-file, extended segment and extended linear address
        /// records) into one block per contiguous run of addresses, lowest first. A bad line or
        /// record checksum, or an unreadable file, sets ErrorOccurred and leaves blocks null.
        /// </summary>
        public static CptResult ExtractBlockDataFromHexFile(string path, out IList<DataBlock> blocks)
        {
            CptResult result = new CptResult();
            blocks = null;
            try
            {
                List<KeyValuePair<uint, byte[]>> records = new List<KeyValuePair<uint, byte[]>>();
                uint upperAddress = 0;
                foreach (string text in File.ReadAllLines(path))
                {
                    string line = text.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // ":LLAAAATT<data>CC"; the bytes, checksum included, must sum to 0.
                    byte[] record = (line[0] == ':') ? Convert.FromHexString(line.Substring(1)) : null;
                    if (record == null || record.Length < 5 || record.Length != record[0] + 5 || record.Sum(b => b) % 256 != 0)
                    {
                        result.ErrorOccurred = true;
                        return result;
                    }

                    byte[] data = record.Skip(4).Take(record[0]).ToArray();
                    byte recordType = record[3];
                    if (recordType == 0x00 && data.Length > 0)
                    {
                        records.Add(new KeyValuePair<uint, byte[]>(upperAddress + (uint)((record[1] << 8) | record[2]), data));
                    }
                    else if (recordType == 0x01)
                    {
                        break;
                    }
                    else if (recordType == 0x02)
                    {
                        upperAddress = (uint)((data[0] << 8) | data[1]) << 4;
                    }
                    else if (recordType == 0x04)
                    {
                        upperAddress = (uint)((data[0] << 8) | data[1]) << 16;
                    }
                }

                List<DataBlock> list = new List<DataBlock>();
                List<byte> run = new List<byte>();
                uint runStart = 0;
                foreach (KeyValuePair<uint, byte[]> record in records.OrderBy(r => r.Key))
                {
                    if (run.Count > 0 && record.Key != runStart + (uint)run.Count)
                    {
                        list.Add(NewBlock(runStart, run));
                        run = new List<byte>();
                    }
                    if (run.Count == 0)
                    {
                        runStart = record.Key;
                    }
                    run.AddRange(record.Value);
                }
                if (run.Count > 0)
                {
                    list.Add(NewBlock(runStart, run));
                }
                blocks = list;
            }
            catch (Exception)
            {
                result.ErrorOccurred = true;
            }
            return result;
        }

        /// <summary>
        /// Parses an Intel HEX file into one image from its lowest address to its highest, gaps
        /// filled with 0xFF; startAddr is the lowest address. On error data is null and startAddr
        /// UInt32.MaxValue, as also for a file without data (with an empty image).
        /// </summary>
        public static CptResult ExtractDataFromHexFile(string path, out byte[] data, out uint startAddr)
        {
            data = null;
            startAddr = UInt32.MaxValue;
            CptResult result = ExtractBlockDataFromHexFile(path, out IList<DataBlock> blocks);
            if (result.ErrorOccurred)
            {
                return result;
            }

            data = new byte[0];
            if (blocks.Count == 0)
            {
                return result;
            }

            startAddr = blocks[0].Address;
            ulong end = blocks.Max(b => (ulong)b.Address + b.DataSize);
            data = Enumerable.Repeat((byte)0xFF, (int)(end - startAddr)).ToArray();
            foreach (DataBlock block in blocks)
            {
                Array.Copy(block.Data, 0, data, block.Address - startAddr, block.DataSize);
            }
            return result;
        }

        /// <summary>
        /// Reads all bytes of a binary file; an unreadable file sets ErrorOccurred.
        /// </summary>
        public static CptResult ExtractDataFromBinFile(string path, out byte[] data)
        {
            CptResult result = new CptResult();
            data = null;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                result.ErrorOccurred = true;
            }
            return result;
        }

        private static DataBlock NewBlock(uint address, List<byte> bytes)
        {
            DataBlock block = new DataBlock();
            block.Add(bytes.ToArray());
            block.Address = address;
            return block;
        }
    }
}
