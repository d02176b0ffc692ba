using System;
using System.Collections.Generic;

namespace ElbeRen.GenDataStruct
{
    /// <summary>
    /// Hands out the bytes given to it in chunks of a chosen size, in order.
    /// </summary>
    public class DataExtractor
    {
        private readonly List<byte> buffer = new List<byte>();
        private int position = 0;

        /// <summary>
        /// Appends bytes to be handed out; null is an error.
        /// </summary>
        public CptResult Add(byte[] data)
        {
            CptResult result = new CptResult();
            if (data == null)
            {
                result.ErrorOccurred = true;
                return result;
            }
            buffer.AddRange(data);
            return result;
        }

        public bool HasData()
        {
            return position < buffer.Count;
        }

        /// <summary>
        /// Returns the next max bytes, or all that remain when fewer do, and moves past them.
        /// </summary>
        public byte[] GetData(uint max)
        {
            int count = (int)Math.Min(max, (uint)(buffer.Count - position));
            byte[] data = buffer.GetRange(position, count).ToArray();
            position += count;
            return data;
        }
    }
}
