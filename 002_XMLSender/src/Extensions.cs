/*
 * Helper extensions used by the sender: they read the text of the first element with a given tag
 * name, serialize a loaded XmlDocument back to a string for posting, and turn a hex string into
 * bytes.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.IO;

namespace XMLSender
{
    public static class Extensions
    {
        /// <summary>
        /// The tag name is matched at any depth and only the first match is read; when there is
        /// none, the method returns false with an empty string, so callers can append a value only
        /// when it exists.
        /// </summary>
        public static bool GetValueString(this XmlDocument doc, string name, out string str)
        {
            XmlNodeList list = doc.GetElementsByTagName(name);
            if (list.Count < 1)
            {
                str = "";
                return false;
            }
            XmlNode node = list.Item(0);
            str = node.InnerText;
            return true;
        }
        public static string ConvertToString(this XmlDocument xmlDoc)
        {
            using (var stringWriter = new StringWriter())
            using (var xmlTextWriter = XmlWriter.Create(stringWriter))
            {
                xmlDoc.WriteTo(xmlTextWriter);
                // Flushing before reading the builder makes sure buffered writer output has
                // reached the StringWriter.
                xmlTextWriter.Flush();
                return stringWriter.GetStringBuilder()
                    .ToString();
            }
        }
        public static byte[] HEX2Bytes(this string hex)
        {
            if (hex.Length % 2 != 0)
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture,
                     "The binary key cannot have an odd number of digits: {0}", hex));
            // Each pair of hex digits becomes one byte. For example, "0A1F" has length 4 and
            // yields two bytes, 0x0A and 0x1F. A pair that is not hex makes byte.Parse throw.
            var arr = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                var str = hex.Substring(i * 2, 2);
                arr[i] = byte.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return arr;
        }

    }
}
