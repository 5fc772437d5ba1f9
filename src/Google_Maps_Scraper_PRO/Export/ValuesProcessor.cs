/*
 * Cleans scraped text for three export formats; each method takes one value and returns a string
 * that is never null. Each method HTML-decodes the input. CSV output loses double quotes and line
 * breaks. MySQL output has backslash-escaped single quotes collapsed, double quotes doubled and an
 * optional length cap. XML output has its five special characters escaped as entities.
 */
using System;

namespace Google_Maps_Scraper_PRO.Export
{
    public static class ValuesProcessor
    {
        public static string ProcessCSVValue(string CSVValue)
        {
            if (CSVValue == null)
            {
                return "";
            }

            // Decoded first, so that encoded quotes and line breaks are cleaned up below too.
            CSVValue = System.Web.HttpUtility.HtmlDecode(CSVValue);

            // Together with the line-break removal below, this keeps a value on one line inside a
            // quoted CSV field; for example, He said "hi" followed by CRLF becomes He said 'hi'.
            CSVValue = CSVValue.Replace("\"", "'");

            CSVValue = CSVValue.Replace("\r\n", "");
            CSVValue = CSVValue.Replace("\r", "");
            CSVValue = CSVValue.Replace("\n", "");

            return CSVValue;
        }

        public static string ProcessMySQLValue(string MySQLValue, int? MaxLength = null)
        {
            if (MySQLValue == null)
            {
                return "";
            }

            if (MySQLValue == String.Empty)
            {
                return "";
            }

            // Backslash runs before a single quote, from four backslashes down to one, are reduced
            // to a bare quote, longest runs first.
            MySQLValue = MySQLValue.Replace("\\\\\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\\\\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\\\'", "'");
            MySQLValue = MySQLValue.Replace("\\'", "'");

            MySQLValue = MySQLValue.Replace("\\'", "'");
            // Double quotes are doubled, the form a double-quoted SQL string literal expects.
            MySQLValue = MySQLValue.Replace("\"", "\"\"");

            MySQLValue = System.Web.HttpUtility.HtmlDecode(MySQLValue);

            // Null or int.MaxValue means no limit; otherwise the text is cut to MaxLength
            // characters, so 5 turns "abcdefg" into "abcde". A negative limit makes Substring
            // throw.
            if (MaxLength != null)
            {
                if (MaxLength != int.MaxValue)
                {
                    if (MySQLValue.Length > MaxLength)
                    {
                        MySQLValue = MySQLValue.Substring(0, MaxLength.Value);
                    }
                }
            }

            return MySQLValue;
        }

        public static string ProcessXMLValue(string XMLValue)
        {
            if (XMLValue == null)
            {
                return "";
            }

            if (XMLValue == String.Empty)
            {
                return "";
            }

            // Decoding first stops existing entities from being escaped twice: "a&amp;b" becomes
            // "a&b" and then "a&amp;b" again.
            XMLValue = System.Web.HttpUtility.HtmlDecode(XMLValue);

            // The ampersand must be replaced first. Done later, it would turn the &lt; and similar
            // entities produced below into &amp;lt;.
            XMLValue = XMLValue.Replace("&", "&amp;");
            XMLValue = XMLValue.Replace("<", "&lt;");
            XMLValue = XMLValue.Replace(">", "&gt;");
            XMLValue = XMLValue.Replace("\"", "&quot;");
            XMLValue = XMLValue.Replace("'", "&apos;");

            return XMLValue;
        }
    }
}
