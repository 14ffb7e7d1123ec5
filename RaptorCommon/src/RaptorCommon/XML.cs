/*
 * Pulls single values out of small XML messages. Each call parses the whole string with
 * XmlDocument and takes the first element with a given tag name, wherever it sits. The typed
 * getters build on GetInnerXml and GetAttribute by trimming, parsing or padding the text.
 * FormatScannerIDXml builds the matching inArgs message that GetID reads back.
 */
using System;
using System.Xml;

namespace RaptorCommon
{
    /// <summary>
    /// Provides access to XML messages passed between TDC.
    /// </summary>
    public class XML
    {
        /// <summary>
        /// Used for events.
        /// </summary>
        /// <param name="in_xml"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool GetID(string in_xml, out uint id)
        {
            // For example, "<inArgs><scannerID>12</scannerID></inArgs>" gives 12 and true. A
            // missing or non-numeric ID gives 0 and false.
            string num;
            GetID(in_xml, out num);
            bool ret_val = uint.TryParse(num,out id);
            if (!ret_val) { id = 0; }
            return ret_val;
        }

        /// <summary>
        /// Used for event tests.
        /// </summary>
        /// <param name="in_xml"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool GetID(string in_xml, out string id)
        {
            // Returns false when the tag is absent or its text is empty.
            id = GetInnerXml(in_xml, "scannerID");
            return id.Length != 0;
        }

        public static string GetModelNumber(string in_xml)
        {
            return GetInnerXml(in_xml, "modelnumber").Trim();
        }

        public static string GetSerialNumber(string in_xml)
        {
            return GetInnerXml(in_xml, "serialnumber").Trim();
        }

        public static int GetStatus(string in_xml)
        {
            // A missing status tag yields "", and int.Parse throws on it.
            return int.Parse(GetInnerXml(in_xml, "status"));
        }

        public static string GetGuid(string in_xml)
        {
            string guid = GetInnerXml(in_xml, "guid");
            // Tag names are case-sensitive, so the upper-case tag is tried only when the
            // lower-case one gives no text.
            if (guid.Length == 0)
            {
                guid = GetInnerXml(in_xml, "GUID");
            }
            guid = guid.Trim();
            // For example, "ABC" is padded to "ABC0000000000000" and gets the fixed 16-character
            // suffix, making 32 characters. A 20-character value is cut to 16 first. Values of 32
            // or more characters are returned whole.
            if (guid.Length < 32)
            {
                if (guid.Length < 16)
                {
                    guid = guid.PadRight(16, '0');
                }
                if (guid.Length > 16)
                {
                    guid = guid.Substring(0, 16);
                }
                guid += "7852290676ece2d7";
            }
            return guid.PadLeft(32,'0');
        }

        public static string GetType(string in_xml)
        {
            return GetAttribute(in_xml, "scanner", "type");
        }

        public static string GetOpCode(string in_xml)
        {
            return GetInnerXml(in_xml, "opcode");
        }

        public static string GetAttribute(string in_xml, string tag_name, string attribute_name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(in_xml);
            XmlNodeList nodes = doc.GetElementsByTagName(tag_name);
            if (nodes.Count > 0)
            {
                // The first matching element must carry the attribute, or the lookup returns null
                // and the call throws.
                return nodes[0].Attributes[attribute_name].InnerText;
            }
            return "";
        }

        public static string GetInnerXml(string in_xml, string tag_name)
        {
            // Only this method treats empty input as no match. GetAttribute passes it to LoadXml,
            // which throws.
            if (String.IsNullOrEmpty(in_xml))
            { return ""; }

            string ret_val = "";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(in_xml);
                XmlNodeList nodes = doc.GetElementsByTagName(tag_name);
                if (nodes.Count > 0)
                {
                    // InnerText gives the element's text content, not its markup.
                    ret_val = nodes[0].InnerText;
                }
            return ret_val;
        }

        public static string FormatScannerIDXml(string id)
        {
            // For example, 5 gives "<inArgs><scannerID>5</scannerID></inArgs>".
            return "<inArgs><scannerID>" + id + "</scannerID></inArgs>";
        }

        public static string FormatScannerIDXml(int id)
        {
            return FormatScannerIDXml(id.ToString());
        }

    }
}
