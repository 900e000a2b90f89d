/*
 * An XSLT extension object, registered by the importer, that breaks text into lines of limited
 * length. SplitToLines splits the text at the separator, cuts pieces longer than lineSize, and
 * packs the pieces back into lines joined by the separator, returning them as item nodes a
 * stylesheet can loop over. Each call adds its line count to a running total, which GetLinesCount
 * reads and ResetLinesCount clears, so a stylesheet can count lines across several calls.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace Selletec.ErpLink.VismaSpcs
{
    public class CommonExtension
    {
        public static readonly string Namespace = "urn:common-helper";

        private int _linesCount;


        public void ResetLinesCount()
        {
            _linesCount = 0;
        }

        public int GetLinesCount()
        {
            return _linesCount;
        }

        public XPathNodeIterator SplitToLines(string value, int lineSize, string separator) {
            XmlDocument document = new XmlDocument();
            var root = document.CreateElement("root");

            document.AppendChild(document.CreateElement("root"));
            using (XmlWriter writer = root.CreateNavigator().AppendChild()) {
                foreach (var line in GetLines(value, lineSize, separator)) {
                    writer.WriteElementString("item", line);
                }
            }

            return root.CreateNavigator().Select("item");
        }

        private List<string> GetLines(string value, int lineSize, string separator)
        {
            List<string> result = new List<string>();
            List<string> tokens = new List<string>();

            var buffer = new System.Text.StringBuilder();
            // Empty pieces from adjacent separators are dropped, and each longer piece is cut into
            // chunks, so abcdefg with lineSize 3 gives abc, def and g.
            foreach (var val in value.Split(new[] {separator}, StringSplitOptions.RemoveEmptyEntries)) {
                tokens.AddRange(SplitValue(val, lineSize));
            }

            foreach (var token in tokens) {
                // A line is closed when adding the separator and the token would pass lineSize,
                // but never while the line is empty. For ab cd ef with separator space and
                // lineSize 5, ab fits (0+1+2=3) and cd fits (2+1+2=5), giving ab cd; ef would
                // reach 8, so it starts a new line.
                if (buffer.Length + separator.Length + token.Length > lineSize && buffer.Length > 0) {
                    result.Add(buffer.ToString());
                    buffer.Clear();
                }

                if (buffer.Length > 0) buffer.Append(separator);
                buffer.Append(token);
            }

            if (buffer.Length > 0) result.Add(buffer.ToString());
            
            // The total accumulates across calls until ResetLinesCount is called.
            _linesCount += result.Count;
            
            return result;
        }

        private IEnumerable<string> SplitValue(string value, int tokenSize) 
        {
            List<string> result = new List<string>(); 

            // tokenSize must be above zero for the loop to advance.
            for (int i = 0; i < value.Length; i += tokenSize) {
                result.Add(value.Substring(i, Math.Min(tokenSize, value.Length - i)));
            }
 
            return result;
        }
    }
}
