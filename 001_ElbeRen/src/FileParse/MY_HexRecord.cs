using System.Text;

namespace ElbeRen.FileParse
{
    /// <summary>
    /// One Intel HEX record, written out by ToString as a line.
    /// </summary>
    public class MY_HexRecord
    {
        private readonly byte length;
        private readonly ushort address;
        private readonly byte recordType;
        private readonly byte[] data;

        /// <summary>
        /// data may be null when length is 0 (the end-of-file record).
        /// </summary>
        public MY_HexRecord(byte length, ushort address, byte recordType, byte[] data)
        {
            this.length = length;
            this.address = address;
            this.recordType = recordType;
            this.data = data;
        }

        /// <summary>
        /// ":LLAAAATT" then the first length data bytes, then the two's complement of the sum of all
        /// these bytes, in upper-case hex; the end-of-file record gives ":00000001FF".
        /// </summary>
        public override string ToString()
        {
            StringBuilder line = new StringBuilder(":");
            line.Append(length.ToString("X2")).Append(address.ToString("X4")).Append(recordType.ToString("X2"));
            byte sum = (byte)(length + (address >> 8) + address + recordType);
            for (int i = 0; i < length; i++)
            {
                line.Append(data[i].ToString("X2"));
                sum += data[i];
            }
            line.Append(((byte)-sum).ToString("X2"));
            return line.ToString();
        }
    }
}
