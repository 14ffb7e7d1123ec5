using System;
using System.IO;
using System.Xml;

namespace RaptorService
{
    /// <summary>
    /// Reads the transfer progress out of a driver event's XML.
    /// </summary>
    public class XmlReaderRaptor
    {
        /// <summary>
        /// maxcount gives the packet total and progress the packets sent so far; varName and value
        /// are the last element read with its text.
        /// </summary>
        public void ReadXmlString_FW(string xml, out int totalPackets, out int pktsTransferred, out string varName, out string value)
        {
            totalPackets = 0;
            pktsTransferred = 0;
            varName = string.Empty;
            value = string.Empty;
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
            {
                string element = string.Empty;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        element = reader.Name;
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        varName = element;
                        value = reader.Value.Trim();
                        if (element == "maxcount")
                            Int32.TryParse(value, out totalPackets);
                        else if (element == "progress")
                            Int32.TryParse(value, out pktsTransferred);
                    }
                }
            }
        }
    }
}
