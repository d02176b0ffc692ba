using System;

namespace ElbeRen.GenDataStruct
{
    /// <summary>
    /// One contiguous run of bytes and the address it starts at.
    /// </summary>
    public class DataBlock
    {
        public uint Address { get; set; }

        public byte[] Data { get; private set; } = new byte[0];

        public uint DataSize
        {
            get { return (uint)Data.Length; }
        }

        /// <summary>
        /// Appends the bytes at the end of the block.
        /// </summary>
        public void Add(byte[] data)
        {
            byte[] joined = new byte[Data.Length + data.Length];
            Array.Copy(Data, joined, Data.Length);
            Array.Copy(data, 0, joined, Data.Length, data.Length);
            Data = joined;
        }
    }
}
