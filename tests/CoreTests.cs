/*
 * Unit tests for the logger, the name/value list, the byte ring buffer, records and the history
 * list; each test works on in-memory data or a temp file. The ring buffer tests trace wrap-around,
 * refusal codes, separator reads and blocking reads against a writer thread. The record tests
 * check the three XML forms, text output and typed lookups. They also check that garbage
 * collection of records and items leaves shared entries and item lists intact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace VELSATO.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogsLinesKeptOpenOrNotAndDated()
        {
            string file = Path.GetTempFileName();
            try
            {
                Logger log = new Logger();
                log.FileName = file;
                // With the file not kept open, the line is already on disk for ReadAllLines. With
                // it kept open, the file is read only after StopLogging.
                log.KeepLogFileOpen = false;
                Assert.Equal(0, log.LogToFile("first"));
                Assert.Equal(new[] { "first" }, File.ReadAllLines(file));
                log.KeepLogFileOpen = true;
                Assert.Equal(0, log.LogToFile_Date("second"));
                log.StopLogging();
                string[] lines = File.ReadAllLines(file);
                Assert.Equal(2, lines.Length);
                // A dated line is a date token without spaces, an underscore, hh:mm:ss.fff, then "
                // :: " and the text.
                Assert.Matches(@"^\S+_\d\d:\d\d:\d\d\.\d{3} :: second$", lines[1]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void EmptyFileNameIsRefused()
        {
            Logger log = new Logger();
            log.FileName = "";
            // An empty name gives the NoFileNameError code as an int.
            Assert.Equal((int)Logger.LogErrors.NoFileNameError, log.LogToFile("x"));
        }
    }

    public class BasicDataListTests
    {
        [Fact]
        public void AddOverwriteAppendAndImport()
        {
            BasicDataList list = new BasicDataList();
            list.Add("Port", "1");
            list.Add("Port", "42");
            // Add with the same name overwrites, so "1" becomes "42". With false it appends a
            // second Port entry, giving Count 2, and lookups still return the first one, "42".
            list.Add("Port", "7", false);
            Assert.Equal(2, list.Count);
            Assert.Equal("42", list.ValueByName("Port"));
            Assert.Equal(42, list.IntValueByName("Port"));

            // The null item is skipped, Name is added with its & unchanged, and Port is
            // overwritten with 9.
            list.ImportRecordList(new List<RecordItem> { new RecordItem("Name", "A&B"), null, new RecordItem("Port", "9") });
            Assert.Equal("A&B", list.ValueByName("Name"));
            Assert.Equal(9, list.IntValueByName("Port"));
        }

        [Fact]
        public void MissingOrNonNumericValues()
        {
            BasicDataList list = new BasicDataList();
            list.Add("Text", "abc");
            Assert.Equal("", list.ValueByName("Nothing"));
            // int.MaxValue marks both a missing name and a value that is not a number.
            Assert.Equal(int.MaxValue, list.IntValueByName("Nothing"));
            Assert.Equal(int.MaxValue, list.IntValueByName("Text"));
        }
    }

    public class DataRingBufferTests
    {
        [Fact]
        public void FifoAcrossWrapAround()
        {
            DataRingBuffer rb = new DataRingBuffer(8);
            byte[] outData = new byte[8];
            Assert.Equal(0, rb.AddData(new byte[] { 1, 2, 3, 4, 5, 6 }, 6));
            Assert.Equal(0, rb.ReadData(ref outData, 5));
            // With capacity 8, adding 6 and reading 5 leaves only byte 6, at index 5. The next 6
            // bytes fill indexes 6 and 7 and wrap to 0–3, 7 bytes in all, which are read back in
            // order.
            Assert.Equal(0, rb.AddData(new byte[] { 7, 8, 9, 10, 11, 12 }, 6));
            Assert.Equal(7, rb.DataCount);
            Assert.Equal(0, rb.ReadData(ref outData, 7));
            Assert.Equal(new byte[] { 6, 7, 8, 9, 10, 11, 12 }, new ArraySegment<byte>(outData, 0, 7));
        }

        [Fact]
        public void FullBufferAndShortReadAreRefused()
        {
            DataRingBuffer rb = new DataRingBuffer(4);
            byte[] outData = new byte[8];
            // The five-byte add is refused, yet the test expects the buffer to then hold 1 to 4
            // and be full, so the single byte is refused too. A read of 5 with only 4 present
            // gives -2 and leaves the bytes in place.
            Assert.Equal(-1, rb.AddData(new byte[] { 1, 2, 3, 4, 5 }, 5));
            Assert.Equal(-1, rb.AddData(9));
            Assert.Equal(-2, rb.ReadData(ref outData, 5));
            Assert.Equal(4, rb.DataCount);
            Assert.Equal(0, rb.ReadData(ref outData, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new ArraySegment<byte>(outData, 0, 4));
        }

        [Fact]
        public void ReadUntilSeperatorAcrossWrap()
        {
            DataRingBuffer rb = new DataRingBuffer(6);
            byte[] outData = new byte[6];
            // Adding and reading 4 bytes moves the position to index 4 of 6, so O, K, 13 and X sit
            // at indexes 4, 5, 0 and 1 across the wrap.
            rb.AddData(new byte[] { 0, 0, 0, 0 }, 4);
            rb.ReadData(ref outData, 4);
            rb.AddData(new byte[] { (byte)'O', (byte)'K', 13, (byte)'X' }, 4);
            // The count includes the separator. The second call finds no 13 in the remaining X,
            // gives -1 and leaves the X in place.
            Assert.Equal(3, rb.ReadDataUntilSeperator(ref outData, 13));
            Assert.Equal(new byte[] { (byte)'O', (byte)'K', 13 }, new ArraySegment<byte>(outData, 0, 3));
            Assert.Equal(-1, rb.ReadDataUntilSeperator(ref outData, 13));
            Assert.Equal(1, rb.DataCount);
        }

        [Fact]
        public void BlockingReadWaitsOrTimesOut()
        {
            DataRingBuffer rb = new DataRingBuffer(8);
            byte[] outData = new byte[8];
            // The writer adds its bytes after 100 ms, so the read with a 5000 ms limit has to wait
            // for them.
            Thread writer = new Thread(delegate () { Thread.Sleep(100); rb.AddData(new byte[] { 5, 6, 7 }, 3); });
            writer.Start();
            Assert.Equal(0, rb.ReadDataBlocking(ref outData, 3, 5000));
            Assert.Equal(7, outData[2]);
            writer.Join();

            rb.AddData(4);
            // Only one of the two bytes is there within 50 ms, so the read gives -1, and the test
            // expects that byte to be gone afterwards.
            Assert.Equal(-1, rb.ReadDataBlocking(ref outData, 2, 50));
            Assert.Equal(0, rb.DataCount);
        }

        [Fact]
        public void ReadWhileAnotherThreadAddsLosesNoByte()
        {
            // Capacity equals the block size, so the single 8,000,000-byte add fits. The reader
            // takes 1000-byte blocks while the block is copied in, and the loop stops at the first
            // failed read, so n == N means all 8000 blocks came back.
            const int N = 8000000;
            DataRingBuffer rb = new DataRingBuffer(N);
            byte[] block = new byte[N];
            Thread writer = new Thread(delegate () { Thread.Sleep(100); rb.AddData(block, N); });
            writer.Start();
            byte[] outData = new byte[1000];
            int n = 0;
            while (n < N && rb.ReadDataBlocking(ref outData, 1000, 5000) == 0)
                n += 1000;
            writer.Join();
            Assert.Equal(N, n);
            Assert.Equal(0, rb.DataCount);
        }
    }

    public class RecordTests
    {
        [Fact]
        public void RendersItemsAsXmlAndText()
        {
            StringEntry s = new StringEntry("Remark");
            s.Value = "x\"y";
            ByteArrayEntry b = new ByteArrayEntry("Key");
            b.Value = new byte[] { 0xFF, 0x00 };
            Record rec = new Record(new RecordItem("Name", "A<B"));
            rec.AddRecordItem(new RecordItem("Photo", new byte[] { 1, 2, 3 }));
            rec.AddRecordItem(new RecordItem(s));
            rec.AddRecordItem(new RecordItem(b));

            // Values are escaped for XML, and byte arrays are given as Base64: 1, 2, 3 becomes
            // AQID, and 0xFF, 0x00 becomes /wA=. In the typed form, the image item and the binary
            // item differ only in their type attribute.
            Assert.Equal("<Name>A&lt;B</Name><Photo>AQID</Photo><Remark>x&quot;y</Remark><Key>/wA=</Key>", rec.GetXmlData());
            Assert.Equal("<Name type=\"string\">A&lt;B</Name><Photo type=\"base64image\">AQID</Photo>" +
                         "<Remark type=\"string\">x&quot;y</Remark><Key type=\"base64Binary\">/wA=</Key>",
                         rec.GetXmlData(RecordOutputType.XMLwithType));
            Assert.Equal("<Name value=\"A&lt;B\" /><Photo value=\"AQID\" /><Remark value=\"x&quot;y\" /><Key value=\"/wA=\" />",
                         rec.GetXmlData(RecordOutputType.XMLwithValueAttribute));
            // Text output joins the raw values without separators or escaping.
            Assert.Equal("A<BAQIDx\"y/wA=", rec.GetTextData());
        }

        [Fact]
        public void LookupsByName()
        {
            Record rec = new Record();
            rec.AddRecordItem(new RecordItem("Count", "12"));
            rec.AddRecordItem(new RecordItem("Bad", "x12"));
            // The date is written with the current culture's ToString and parsed back. Failed
            // parses give 0 for Int32 and DateTime.MinValue for dates, and a missing name gives
            // "".
            rec.AddRecordItem(new RecordItem("Date", new DateTime(2020, 5, 17).ToString()));
            Assert.True(rec.IsValueAvailable("Bad"));
            Assert.False(rec.IsValueAvailable("None"));
            Assert.Equal("12", rec.GetItemValueStringByName("Count"));
            Assert.Equal("", rec.GetItemValueStringByName("None"));
            Assert.Equal(12, rec.GetItemValueInt32ByName("Count"));
            Assert.Equal(0, rec.GetItemValueInt32ByName("Bad"));
            Assert.Equal(new DateTime(2020, 5, 17), rec.GetItemValueDateByName("Date"));
            Assert.Equal(DateTime.MinValue, rec.GetItemValueDateByName("Bad"));
        }

        [Fact]
        public void CollectedItemLeavesSharedEntry()
        {
            StringEntry s = new StringEntry("Remark");
            s.Value = "kept";
            // NoInlining keeps the ten items in their own frame, so they are unreachable when
            // GC.Collect runs. Their finalizers must then leave the shared entry's value alone.
            DropItems(s);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("kept", s.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DropItems(StringEntry s)
        {
            for (int i = 0; i < 10; i++) new RecordItem(s);
        }

        [Fact]
        public void CollectedRecordsLeaveTheirItemLists()
        {
            List<RecordItem>[] lists = ListsOfDroppedRecords();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            foreach (List<RecordItem> items in lists) Assert.Single(items);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<RecordItem>[] ListsOfDroppedRecords()
        {
            List<RecordItem>[] lists = new List<RecordItem>[10];
            // Only the item lists survive the call. After the records are collected and finalized,
            // each list must still hold its one item.
            for (int i = 0; i < lists.Length; i++) lists[i] = new Record(new RecordItem("N", "1")).RecordItems;
            return lists;
        }

        [Fact]
        public void ImageItemGivesItsBytesAsEntry()
        {
            BasicTypeEntry e = new RecordItem("Photo", new byte[] { 1, 2, 3 }).GetBasicTypeEntryValue();
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])e.Value);
        }
    }

    public class HistoryListTests
    {
        [Fact]
        public void KeepsNewestMaxItems()
        {
            HistoryList h = new HistoryList();
            h.MaxHistoryItems = 3;
            for (int i = 1; i <= 5; i++)
                h.AddRecord(new Record(new RecordItem("N", i.ToString())));
            // Five records are added with a limit of 3, so 1 and 2 are dropped and the oldest
            // record kept, 3, is at index 0.
            Assert.Equal(3, h.Records.Count);
            Assert.Equal("3", h.Records[0].GetTextData());
            Assert.Equal("5", h.Records[2].GetTextData());
        }

        [Fact]
        public void NoTwinsSkipsEqualRecords()
        {
            HistoryList h = new HistoryList();
            h.NoTwins = true;
            h.AddRecord(new Record(new RecordItem("N", "a")));
            // A record with the same text "a" under another item name is treated as a twin, so
            // Count is only 2 after b is added. AddRecord still returns true for the twin.
            Assert.True(h.AddRecord(new Record(new RecordItem("M", "a"))));
            h.AddRecord(new Record(new RecordItem("N", "b")));
            Assert.Equal(2, h.Records.Count);
        }
    }
}
