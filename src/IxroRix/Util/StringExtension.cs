using System.Xml.Linq;

namespace IxroRix.Util
{
    static class StringExtension
    {
        /// <summary>
        /// Parses a response body; malformed XML throws.
        /// </summary>
        public static XElement ParseToXElement(this string xml)
        {
            return XElement.Parse(xml);
        }
    }
}
