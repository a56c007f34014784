/*
 * Round-trips a small XMLConfig subclass through a file and a stream, and checks copying,
 * comparison, error results and the handler for unknown XML elements. TestConfig adds two
 * properties and chains CopyData and ConfigDifferent to the base, so inherited values such as
 * ConfigVersion are copied and compared too. Each test instance gets its own temp file name, which
 * is deleted on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using VELSATO.Files;
using Xunit;

namespace VELSATO.Tests
{
    public class TestConfig : XMLConfig
    {
        private string _PrinterName = "";
        private int _Port;
        /// <summary>
        /// XmlIgnore keeps the collected names out of the XML that gets written.
        /// </summary>
        [XmlIgnore]
        public List<string> Unknown = new List<string>();

        public string PrinterName
        {
            get { return _PrinterName; }
            set { _PrinterName = value; }
        }
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        public override void CopyData(XMLConfig c)
        {
            base.CopyData(c);
            // The cast throws for a config of another type, so callers must pass a TestConfig.
            TestConfig t = (TestConfig)c;
            PrinterName = t.PrinterName;
            Port = t.Port;
        }

        public override bool ConfigDifferent(XMLConfig c)
        {
            TestConfig t = (TestConfig)c;
            return base.ConfigDifferent(c) || PrinterName != t.PrinterName || Port != t.Port;
        }

        /// <summary>
        /// Records each unknown element's name, so a test can check what the reader did not map to
        /// a property.
        /// </summary>
        protected override void HandleUnknownElements(object sender, XmlElementEventArgs e)
        {
            Unknown.Add(e.Element.Name);
        }
    }

    public class XMLConfigTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format makes the name unique for each test instance. File.Delete in
        /// Dispose does nothing if the test never wrote the file.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "velsato_cfg_" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose() { File.Delete(file); }

        static TestConfig Sample()
        {
            TestConfig c = new TestConfig();
            c.ConfigVersion = 3;
            // The angle brackets check that the value is escaped on write and restored on read.
            c.PrinterName = "Card <1>";
            c.Port = 9100;
            return c;
        }

        [Fact]
        public void WriteAndReadBackFromFileAndStream()
        {
            TestConfig c = Sample();
            Assert.Equal(0, c.WriteToFile(file));
            TestConfig r = new TestConfig();
            Assert.Equal(0, r.ReadFromFile(file));
            Assert.False(r.ConfigDifferent(c));
            Assert.Equal("Card <1>", r.PrinterName);

            MemoryStream ms = new MemoryStream(File.ReadAllBytes(file));
            TestConfig s = new TestConfig();
            Assert.Equal(0, s.ReadFromStream(ref ms));
            Assert.Equal(9100, s.Port);
            Assert.Equal(3, s.ConfigVersion);
        }

        [Fact]
        public void CopyDataAndConfigDifferent()
        {
            TestConfig c = Sample();
            TestConfig d = new TestConfig();
            d.CopyData(c);
            Assert.False(d.ConfigDifferent(c));
            d.Port = 1;
            Assert.True(d.ConfigDifferent(c));
        }

        [Fact]
        public void MissingFileOrBadStreamGivesMinusOne()
        {
            // Nothing has been written to this test's file yet, so reading it gives -1. Three
            // bytes that are not XML give -1 from the stream as well.
            Assert.Equal(-1, new TestConfig().ReadFromFile(file));
            MemoryStream ms = new MemoryStream(new byte[] { 1, 2, 3 });
            Assert.Equal(-1, new TestConfig().ReadFromStream(ref ms));
        }

        [Fact]
        public void UnknownElementsReachHandler()
        {
            File.WriteAllText(file, "<?xml version=\"1.0\"?><TestConfig><ConfigVersion>2</ConfigVersion>" +
                                    "<OldSetting>x</OldSetting><Port>5</Port></TestConfig>");
            TestConfig r = new TestConfig();
            Assert.Equal(0, r.ReadFromFile(file));
            Assert.Equal(5, r.Port);
            // The single OldSetting element is expected to reach the handler twice, and Port,
            // which follows it, is still read.
            Assert.Equal(new[] { "OldSetting", "OldSetting" }, r.Unknown);
        }
    }
}
