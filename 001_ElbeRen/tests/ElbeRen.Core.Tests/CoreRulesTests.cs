/*
 * Pins down the file and checksum helpers with fixed inputs: single HEX records, and a small HEX
 * file read both as blocks and as a padded image. It also covers a file with one corrupted record
 * checksum, the chunking of a 600-byte buffer, and the XOR and CRC32 checksums.
 */
using ElbeRen.FileParse;
using ElbeRen.GenDataStruct;
using System.Text;
using Xunit;

namespace ElbeRen.Core.Tests
{
    /// <summary>
    /// The rules the pages rest on: HEX records and files, chunking and checksums.
    /// </summary>
    public class CoreRulesTests
    {
        [Fact]
        public void HexRecord_IsOneIntelHexLine()
        {
            // Each record checksum is the two's complement of the byte sum. The end record sums to
            // 0x01, giving 0xFF. In the third record 0x02+0x04+0x00+0x00+0xAB+0xCD = 0x17E, whose
            // low byte 0x7E gives 0x82.
            Assert.Equal(":00000001FF", new MY_HexRecord(0x00, 0x0000, 0x01, null).ToString());
            Assert.Equal(":020000041000EA", new MY_HexRecord(0x02, 0x0000, 4, new byte[] { 0x10, 0x00 }).ToString());
            Assert.Equal(":02040000ABCD82", new MY_HexRecord(2, 0x0400, 0, new byte[] { 0xAB, 0xCD }).ToString());
        }

        /// <summary>
        /// The type 04 records set the upper address half to 0x1000 and later to 0x1001. The 4-byte
        /// records at 0x0000 and 0x0004 join into one run, and the record at 0x0100 does not join
        /// them, which gives the three blocks the next test expects.
        /// </summary>
        private static readonly string[] HexLines =
        {
            ":020000041000EA",
            ":0400000001020304F2",
            ":0400040005060708DE",
            ":02010000AABB98",
            ":020000041001E9",
            ":02000000CCDD55",
            ":00000001FF",
        };

        private static string WriteHexFile(string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void HexFile_GivesOneBlockPerContiguousRunAndOneImage()
        {
            string path = WriteHexFile(HexLines);

            Assert.False(FlashFile.ExtractBlockDataFromHexFile(path, out IList<DataBlock> blocks).ErrorOccurred);
            Assert.Equal(new uint[] { 0x10000000, 0x10000100, 0x10010000 }, blocks.Select(b => b.Address));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, blocks[0].Data);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, blocks[1].Data);
            Assert.Equal(new byte[] { 0xCC, 0xDD }, blocks[2].Data);

            Assert.False(FlashFile.ExtractDataFromHexFile(path, out byte[] image, out uint start).ErrorOccurred);
            Assert.Equal(0x10000000u, start);
            // The image runs from 0x10000000 to its last byte at 0x10010001, so it is 0x10002
            // bytes long, with the gaps filled with 0xFF.
            Assert.Equal(0x10002, image.Length);
            Assert.Equal(new byte[] { 8, 0xFF }, image.Skip(7).Take(2));
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xFF }, image.Skip(0x100).Take(3));
            Assert.Equal(new byte[] { 0xCC, 0xDD }, image.Skip(0x10000));
            File.Delete(path);
        }

        [Fact]
        public void HexFile_WithABadRecordChecksum_IsAnError()
        {
            string[] lines = (string[])HexLines.Clone();
            // Only the checksum changes. The record's bytes sum to 0x22, so DE is correct and DF
            // is off by one.
            lines[2] = ":0400040005060708DF";
            string path = WriteHexFile(lines);

            Assert.True(FlashFile.ExtractBlockDataFromHexFile(path, out IList<DataBlock> blocks).ErrorOccurred);
            Assert.Null(blocks);
            File.Delete(path);
        }

        [Fact]
        public void DataExtractor_HandsOutChunksOfAtMostTheGivenSize()
        {
            DataExtractor extractor = new DataExtractor();
            Assert.False(extractor.Add(Enumerable.Range(0, 600).Select(i => (byte)i).ToArray()).ErrorOccurred);

            List<byte[]> chunks = new List<byte[]>();
            while (extractor.HasData())
            {
                chunks.Add(extractor.GetData(256));
            }

            Assert.Equal(new[] { 256, 256, 88 }, chunks.Select(c => c.Length));
            // Byte 599 is stored as 599 % 256 = 87, and it is element 87 of the third chunk, since
            // 599 - 512 = 87.
            Assert.Equal(599 % 256, chunks[2][87]);
            Assert.True(new DataExtractor().Add(null).ErrorOccurred);
        }

        [Fact]
        public void Checksums_AreXorAndStandardCrc32OverTheGivenLength()
        {
            // The address 0x08001000 as sent, least significant byte first.
            Assert.Equal(0x18, DataStructure.CalculateChecksum(new byte[] { 0x00, 0x10, 0x00, 0x08 }));

            byte[] check = Encoding.ASCII.GetBytes("123456789!!");
            // Only the first 9 bytes enter the CRC, so the trailing "!!" checks that the length
            // argument is honoured. 0xCBF43926 is the standard CRC-32 check value for "123456789".
            Assert.Equal(0xCBF43926u, DataStructure.do_crc32(check, 9, 0xEDB88320));
        }
    }
}
