/*
 * Loads Intel HEX files with IntelHexFile and checks records, record types and the absolute
 * addresses built from extended linear (04) and segment (02) address records. The shared
 * firmware.hex sits in Data beside the test assembly; the other tests write temporary files and
 * delete them in finally. Because the upper address word outlives a load, one test loads
 * firmware.hex first and then checks that the next file still starts from zero.
 */
using System;
using System.IO;
using VELSATO.Printer;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// The upper address word of IntelHexFileLine is static, so every test that loads a HEX file
    /// runs in this collection, one after the other.
    /// </summary>
    [CollectionDefinition("IntelHexFile")]
    public class IntelHexFileCollection
    {
    }

    [Collection("IntelHexFile")]
    public class IntelHexFileTests
    {
        public static readonly string HexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "firmware.hex");

        [Fact]
        public void LoadFileReadsRecordsWithTheirAddresses()
        {
            IntelHexFile hex = new IntelHexFile();
            hex.LoadFile(HexPath);
            Assert.Equal(8, hex.HexFileLines.Count);
            Assert.True(hex.Is32BitAddress);
            // Entry 4 sits at 0x0100 and carries four data bytes.
            IntelHexFileLine gap = hex.HexFileLines[4];
            Assert.Equal(0x0100u, gap.Address);
            Assert.Equal(new byte[] { 0x55, 0xAA, 0x0D, 0x1B }, gap.Data);
            IntelHexFileLine high = hex.HexFileLines[6];
            Assert.Equal(IntelHexFile.eRecordType.DataRecord, high.RecordType);
            // The upper word 0x0001 from the file's 04 record, shifted by 16, gives 0x10000, so
            // this record's own offset is 0.
            Assert.Equal(0x10000u, high.Address);
            Assert.Equal(16, high.NumBytes);
            Assert.Equal(0xF0, high.Data[0]);
            Assert.Equal(IntelHexFile.eRecordType.EndOfFileRecord, hex.HexFileLines[7].RecordType);
        }

        [Fact]
        public void NextFileStartsFromUpperAddressZero()
        {
            new IntelHexFile().LoadFile(HexPath);   // its 04 record sets the upper word 0x0001
            string path = Path.GetTempFileName();
            try
            {
                // One 4-byte data record at offset 0x0200 and an end record; if the upper word
                // 0x0001 were still in force, its address would read 0x10200.
                File.WriteAllText(path, ":0402000001020304F0\r\n:00000001FF\r\n");
                IntelHexFile hex = new IntelHexFile();
                hex.LoadFile(path);
                Assert.Equal(0x0200u, hex.HexFileLines[0].Address);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SegmentAddressRecordMovesFollowingData()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Segment 0x1000 times 16 gives 0x10000, and adding the data record's offset
                // 0x0010 makes 0x10010; it is entry 1 because the 02 record is entry 0.
                File.WriteAllText(path, ":020000021000EC\r\n:0400100001020304E2\r\n:00000001FF\r\n");
                IntelHexFile hex = new IntelHexFile();
                hex.LoadFile(path);
                Assert.Equal(0x10010u, hex.HexFileLines[1].Address);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadFileRefusesMissingFile()
        {
            // A path that doesn't exist gives ArgumentException.
            Assert.Throws<ArgumentException>(() => new IntelHexFile().LoadFile(HexPath + ".missing"));
        }

        [Fact]
        public void LoadFileStopsAtMalformedLine()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The third line lacks its leading ':', so LoadFile throws there, and the two
                // lines read before it stay in HexFileLines.
                File.WriteAllText(path, ":020000040000FA\r\n:0400000001020304F2\r\n0400100005060708D2\r\n");
                IntelHexFile hex = new IntelHexFile();
                Exception e = Assert.ThrowsAny<Exception>(() => hex.LoadFile(path));
                Assert.Equal("Zeilenbeginn != ':'", e.Message);
                Assert.Equal(2, hex.HexFileLines.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
