// STAND-IN for the HtmlAgilityPack.CssSelectors package, which the package registry does not serve.
// It gives HtmlNode the two extension methods the scraper calls, QuerySelector and QuerySelectorAll.
// A selector is translated into XPath and HtmlAgilityPack's own XPath engine does the matching.
// Forms understood: tag, *, .class, #id, [attr], [attr=v], [attr='v'], [attr="v"], [attr*=v],
// the descendant (space) and child (>) combinators, and comma lists.
using System;
using System.Collections.Generic;
using System.Text;

namespace HtmlAgilityPack.CssSelectors
{
    /// <summary>
    /// Unlike the published HtmlAgilityPack.CssSelectors, which also takes pseudo-classes such as
    /// :first-child and the + and ~ sibling combinators, this stub understands only the forms
    /// listed above.
    /// </summary>
    public static class CssSelectorExtensions
    {
        public static HtmlNode QuerySelector(this HtmlNode node, string cssSelector)
        {
            return node.SelectSingleNode(ToXPath(cssSelector));
        }

        public static IList<HtmlNode> QuerySelectorAll(this HtmlNode node, string cssSelector)
        {
            HtmlNodeCollection found = node.SelectNodes(ToXPath(cssSelector));
            return found == null ? new List<HtmlNode>() : new List<HtmlNode>(found);
        }

        /// <summary>
        /// Each comma-separated selector becomes one XPath path, relative to the node it is asked on;
        /// the paths are joined with the XPath union.
        /// </summary>
        public static string ToXPath(string cssSelector)
        {
            List<string> paths = new List<string>();
            foreach (string selector in SplitOutsideQuotes(cssSelector, ','))
            {
                if (selector.Trim().Length > 0) { paths.Add(SelectorToXPath(selector.Trim())); }
            }
            if (paths.Count == 0) { throw new ArgumentException("Empty CSS selector"); }
            return string.Join(" | ", paths);
        }

        private static string SelectorToXPath(string selector)
        {
            StringBuilder xpath = new StringBuilder(".");
            string axis = "//";
            int i = 0;
            while (i < selector.Length)
            {
                char c = selector[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '>') { axis = "/"; i++; continue; }

                // One compound selector: an optional tag, then classes, ids and attributes.
                StringBuilder conditions = new StringBuilder();
                int start = i;
                while (i < selector.Length && (char.IsLetterOrDigit(selector[i]) || selector[i] == '-' || selector[i] == '_' || selector[i] == '*')) { i++; }
                string tag = selector.Substring(start, i - start);
                while (i < selector.Length && (selector[i] == '.' || selector[i] == '#' || selector[i] == '['))
                {
                    if (selector[i] == '[')
                    {
                        int end = FindClosingBracket(selector, i);
                        conditions.Append("[").Append(AttributeToXPath(selector.Substring(i + 1, end - i - 1))).Append("]");
                        i = end + 1;
                        continue;
                    }
                    char kind = selector[i];
                    int nameStart = ++i;
                    while (i < selector.Length && (char.IsLetterOrDigit(selector[i]) || selector[i] == '-' || selector[i] == '_')) { i++; }
                    string name = selector.Substring(nameStart, i - nameStart);
                    if (kind == '.') { conditions.Append("[contains(concat(' ', normalize-space(@class), ' '), ' ").Append(name).Append(" ')]"); }
                    else { conditions.Append("[@id=").Append(Literal(name)).Append("]"); }
                }
                // A ':', '+', '~' or other unlisted character leaves i at start, so the selector
                // throws here instead of being matched.
                if (i == start) { throw new ArgumentException("Unsupported CSS selector: " + selector); }
                xpath.Append(axis).Append(tag.Length == 0 ? "*" : tag.ToLowerInvariant()).Append(conditions);
                axis = "//";
            }
            return xpath.ToString();
        }

        private static string AttributeToXPath(string attribute)
        {
            int operatorIndex = attribute.IndexOf('=');
            if (operatorIndex == -1) { return "@" + attribute.Trim(); }
            bool contains = operatorIndex > 0 && attribute[operatorIndex - 1] == '*';
            string name = attribute.Substring(0, contains ? operatorIndex - 1 : operatorIndex).Trim();
            string value = attribute.Substring(operatorIndex + 1).Trim();
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
            {
                value = value.Substring(1, value.Length - 2);
            }
            return contains ? string.Format("contains(@{0}, {1})", name, Literal(value)) : string.Format("@{0}={1}", name, Literal(value));
        }

        private static string Literal(string value)
        {
            if (value.IndexOf('\'') == -1) { return "'" + value + "'"; }
            if (value.IndexOf('"') == -1) { return "\"" + value + "\""; }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        private static int FindClosingBracket(string selector, int open)
        {
            char quote = '\0';
            for (int i = open + 1; i < selector.Length; i++)
            {
                char c = selector[i];
                if (quote != '\0') { if (c == quote) { quote = '\0'; } }
                else if (c == '\'' || c == '"') { quote = c; }
                else if (c == ']') { return i; }
            }
            throw new ArgumentException("Unclosed [ in CSS selector: " + selector);
        }

        private static List<string> SplitOutsideQuotes(string text, char separator)
        {
            List<string> parts = new List<string>();
            char quote = '\0';
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == quote) { quote = '\0'; } }
                else if (c == '\'' || c == '"') { quote = c; }
                else if (c == '[') { depth++; }
                else if (c == ']') { depth--; }
                else if (c == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
