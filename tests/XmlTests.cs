/*
 * Tests XmlUtils escaping and unescaping, reading element names and an empty document from the
 * Card schema, and validating data against it. Validation may insert missing elements. The tests
 * also cover Data2Datenfeld, which updates an XML document together with parallel comma-separated
 * name and value lists.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VELSATO.XML;
using Xunit;

namespace VELSATO.Tests
{
    public class XmlUtilsTests
    {
        /// <summary>
        /// The relative path resolves against the working directory, which must contain the Data
        /// folder.
        /// </summary>
        static readonly string Xsd = Path.Combine("Data", "Card.xsd");

        [Fact]
        public void EncodeAndDecodeSpecialChars()
        {
            string enc = XmlUtils.HtmlEncodeSpecialChars("a&b<c>\"d\\");
            // The backslash is written as the numeric reference &#92;.
            Assert.Equal("a&amp;b&lt;c&gt;&quot;d&#92;", enc);
            Assert.Equal("a&b<c>\"d\\", XmlUtils.HtmlDecodeSpecialChars(enc));
            // Decoding runs only once, so a doubly encoded entity keeps one level of encoding.
            Assert.Equal("&amp;gt;", XmlUtils.HtmlDecodeSpecialChars("&amp;amp;gt;"));
        }

        [Fact]
        public void EncodeExWritesCharacterCodes()
        {
            // The Ex variant writes the decimal character code for the space and for ü while
            // letters stay as they are.
            Assert.Equal("a&#32;b&#252;", XmlUtils.HtmlEncodeSpecialCharEx("a b\u00fc"));
        }

        [Fact]
        public void NamesAndEmptyDocumentFromXsd()
        {
            // The root element's name comes first, followed by its children in schema order.
            Assert.Equal(new[] { "Card", "Name", "City", "Level" }, XmlUtils.CreateElementNameListFromXSDSchema(Xsd));
            XElement root = XDocument.Parse(XmlUtils.CreateXmlFromXsdSchemaFile(Xsd)).Root;
            Assert.Equal("Card", root.Name.LocalName);
            Assert.Equal(new[] { "Name", "City", "Level" }, root.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("", (string)root.Element("City").Attribute("value"));
            // A missing schema gives null from the name list but an empty string from
            // CreateXmlFromXsdSchemaFile.
            Assert.Null(XmlUtils.CreateElementNameListFromXSDSchema("Data/missing.xsd"));
        }

        [Fact]
        public void NoDocumentFromMissingXsd()
        {
            Assert.Equal("", XmlUtils.CreateXmlFromXsdSchemaFile("Data/missing.xsd"));
        }

        [Fact]
        public void NamesFromXsdWithComment()
        {
            string file = Path.GetTempFileName();
            try
            {
                // A comment is inserted into the Card definition; the names must come out
                // unchanged, so comment nodes are skipped.
                File.WriteAllText(file, File.ReadAllText(Xsd).Replace("<xsd:element name=\"Card\">", "<xsd:element name=\"Card\"><!-- card -->"));
                Assert.Equal(new[] { "Card", "Name", "City", "Level" }, XmlUtils.CreateElementNameListFromXSDSchema(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ValidateAcceptsValidData()
        {
            string data = "<Card><Name value=\"A\" /><City value=\"B\" /><Level value=\"3\" /></Card>", before = data;
            Assert.True(XmlUtils.ValidateData(ref data, Xsd));
            // Valid data leaves the reference untouched instead of rewriting the string.
            Assert.Same(before, data);
        }

        [Fact]
        public void ValidateAddsMissingElement()
        {
            string data = "<Card><Name value=\"A\" /><Level value=\"3\" /></Card>";
            Assert.True(XmlUtils.ValidateData(ref data, Xsd));
            // City is inserted between Name and Level, following schema order.
            Assert.Equal(new[] { "Name", "City", "Level" }, XDocument.Parse(data).Root.Elements().Select(e => e.Name.LocalName));

            data = "<Card><Name value=\"A\" /><Level value=\"3\" /></Card>";
            // With the third argument false, nothing is inserted and the missing element makes
            // validation fail.
            Assert.False(XmlUtils.ValidateData(ref data, Xsd, false));
        }

        [Fact]
        public void ValidateRefusesBadData()
        {
            string data = "<Card><Name value=\"A\" /><City value=\"B\" /><Level value=\"high\" /></Card>";
            Assert.False(XmlUtils.ValidateData(ref data, Xsd));
            // Malformed XML yields false rather than an exception.
            data = "<Card><Name>";
            Assert.False(XmlUtils.ValidateData(ref data, Xsd));
        }

        [Fact]
        public void ValidateInsertsNothingForRepeatedElement()
        {
            string data = "<Card><Name value=\"A\" /><City value=\"B\" /><Level value=\"3\" /><Level value=\"4\" /></Card>", before = data;
            // A repeated Level fails validation and the data string is left as it was.
            Assert.False(XmlUtils.ValidateData(ref data, Xsd));
            Assert.Same(before, data);
        }

        [Fact]
        public void Data2DatenfeldSetsXmlValueAndAddsElement()
        {
            string xml = "<Card><Name value=\"\" /><Name /></Card>";
            string names = "Name";
            string values = "";
            Assert.Equal(0, XmlUtils.Data2Datenfeld("Anne", "Name", ref xml, ref names, ref values));
            Assert.Equal(0, XmlUtils.Data2Datenfeld("Bonn", "City", ref xml, ref names, ref values));
            Assert.Equal("Name,City", names);
            Assert.Equal("Anne,Bonn", values);
            XElement root = XDocument.Parse(xml).Root;
            // Every Name element gets the value, including the one that had no value attribute.
            // The unknown City is appended both to the lists and as a new element.
            Assert.Equal(new[] { "Anne", "Anne", "Bonn" }, root.Elements().Select(e => (string)e.Attribute("value")));

            xml = "no xml";
            // Unparsable XML gives -2, but the value list is still updated, with the trailing
            // space trimmed.
            Assert.Equal(-2, XmlUtils.Data2Datenfeld("x ", "Name", ref xml, ref names, ref values));
            Assert.Equal("x,Bonn", values);
        }

        [Fact]
        public void Data2DatenfeldWithoutXml()
        {
            string names = "A,B";
            string values = "1,2";
            // Without XML, a known name has its value replaced in place and an unknown name is
            // appended to both lists.
            Assert.Equal(0, XmlUtils.Data2Datenfeld("9", "B", ref names, ref values));
            Assert.Equal(0, XmlUtils.Data2Datenfeld("3", "C", ref names, ref values));
            Assert.Equal("A,B,C", names);
            Assert.Equal("1,9,3", values);
        }
    }
}
