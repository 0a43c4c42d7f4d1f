/*
 * Extension helpers that read the inner text of the first element with a given tag, serialize a
 * whole XmlDocument to a string, and turn a string of hex digit pairs into bytes; they share no
 * state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace XMLSender
{
    public static class Extensions
    {
        /// <summary>
        /// Returns false and an empty string when no element matches; with several matches only the
        /// first in document order is read.
        /// </summary>
        public static bool GetValueString(this XmlDocument doc, string name, out string str)
        {
            var nodes = doc.GetElementsByTagName(name);
            if (nodes.Count < 1)
            {
                str = "";
                return false;
            }

            var node = nodes.Item(0);
            str = node.InnerText;
            return true;
        }

        public static string ConvertToString(this XmlDocument xmlDoc)
        {
            using (var stringWriter = new StringWriter())
            using (var xmlTextWriter = XmlWriter.Create(stringWriter))
            {
                xmlDoc.WriteTo(xmlTextWriter);
                // Flushing moves buffered output into the StringWriter before its text is taken.
                xmlTextWriter.Flush();
                return stringWriter.GetStringBuilder().ToString();
            }
        }

        public static byte[] HEX2Bytes(this string hex)
        {
            if ((hex.Length % 2) == 1)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "The binary key cannot have an odd number of digits: {0}",
                    hex));
            }

            byte[] arr = new byte[hex.Length >> 1];

            // Each pair of characters makes one byte, so "0aff" gives 0x0A and 0xFF.
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                string temp = hex.Substring(i * 2, 2);
                arr[i] = byte.Parse(temp, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return arr;
        }
    }
}
