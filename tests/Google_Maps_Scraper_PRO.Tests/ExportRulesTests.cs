/*
 * Tests how ValuesProcessor cleans a field for CSV, MySQL and XML output; each turns null into an
 * empty string.
 */
using Google_Maps_Scraper_PRO.Export;
using Xunit;

namespace Google_Maps_Scraper_PRO.Tests
{
    public class ExportRulesTests
    {
        [Fact]
        public void CSVValueStaysOnOneLineWithoutDoubleQuotes()
        {
            Assert.Equal("", ValuesProcessor.ProcessCSVValue(null));
            Assert.Equal("Joe's 'best' bar & grill", ValuesProcessor.ProcessCSVValue("Joe&#39;s \"best\"\r\n bar\n &amp;\r grill"));
            // The encoded CR and LF vanish too, so entities are decoded before line breaks are
            // stripped: "&quot;&#13;&#10;now" gives "'now" with no space.
            Assert.Equal("Say 'hi'now", ValuesProcessor.ProcessCSVValue("Say &quot;hi&quot;&#13;&#10;now"));
        }

        [Fact]
        public void MySQLValueIsUnescapedDecodedAndCut()
        {
            Assert.Equal("", ValuesProcessor.ProcessMySQLValue(null, 10));
            // The backslash before the apostrophe is dropped, double quotes are doubled and &amp;
            // is decoded; the call without a length leaves this string whole.
            Assert.Equal("it's \"\"ok\"\" & more", ValuesProcessor.ProcessMySQLValue("it\\'s \"ok\" &amp; more"));
            Assert.Equal("abcde", ValuesProcessor.ProcessMySQLValue("abcdefgh", 5));
            Assert.Equal("abcdefgh", ValuesProcessor.ProcessMySQLValue("abcdefgh", int.MaxValue));
        }

        [Fact]
        public void XMLValueIsEscapedOnce()
        {
            Assert.Equal("", ValuesProcessor.ProcessXMLValue(null));
            // The &amp; already in the input comes out as &amp;, not &amp;amp;, while the raw <,
            // >, " and ' are escaped.
            Assert.Equal("a &amp; b &lt;c&gt; &quot;d&quot; &apos;e&apos;", ValuesProcessor.ProcessXMLValue("a &amp; b <c> \"d\" 'e'"));
        }
    }
}
