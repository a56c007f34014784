/*
 * Checks that Data2Datenfeld splits the value list on commas outside quotes, so replacing City
 * leaves the quoted name intact.
 */
using VELSATO.XML;
using Xunit;

namespace VELSATO.Tests
{
    public class XmlDataFieldTests
    {
        [Fact]
        public void Data2DatenfeldKeepsCommaInsideQuotedValue()
        {
            string xml = "";
            string names = "Name,City";
            string values = "\"Miller, Anne\",Berlin";
            XmlUtils.Data2Datenfeld("Hamburg", "City", ref xml, ref names, ref values);
            Assert.Equal("Name,City", names);
            Assert.Equal("\"Miller, Anne\",Hamburg", values);
        }
    }
}
