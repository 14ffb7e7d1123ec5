using log4net;
using RaptorCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using static RaptorService.ScannerDefines;

namespace RaptorService
{
    /// <summary>
    /// A mock DataScan scanner for testing.
    /// </summary>
    public class MockScanner : Scanner
    {
        #region Properties

        public bool Resetting { get; private set; } = false;

        /// <summary>
        /// Called by RaptorServer when this scanner resets.
        /// </summary>
        public event ScannerResetEventHandler ScannerReset;

        #endregion

        #region Members

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static uint NextScannerID = 1;

        private List<ZebraAttribute> attributes;

        private readonly int VID = 22524; // RaptorService.exe (HID) Only! --> just a random number.
        private readonly int PID = 32760; // RaptorService.exe (HID) Only! --> just a random number.

        public const string SERIALNUMBER_ID = "534";
        #endregion


        #region Constructors

        public MockScanner(ScannerModels model)
        {
            // Model Type determines attributes to load (Every scanner has subset of zebra attributes), path to default attributes json file and other GUI content like proparty of scanner (icon, porduct number, firmware, scan pattern, optic, supported intactively)

            ModelType = model;

            //attributes need to be initialized first because some (abstract) methods depend on them
            RaptorServer.LoadJsonFile("settings-config.json", ref attributes);
            
            // IDs come from a static counter shared by all instances and are not thread-safe;
            // ResetIDs restarts it at 1, so scanners created before and after a reset can share an
            // ID.
            id = NextScannerID++; // incremeted for each object instanciated
            Resetting = false;
            string firmwarecode = "";

            // Attribute 206 is looked up before LoadSupportedAttributes trims the list, so it is
            // found even if the model's file does not list it; the DS3608 and DS3678 cases then
            // write the short model name into it. If settings-config.json lacks 206, those two
            // cases throw.
            ZebraAttribute name_attribute = attributes.Find(attr => attr.ID == "206");

            switch (model)
            {
                case ScannerModels.DS3608:
                    // Model strings are padded to a fixed width of 18 characters, and the padding
                    // appears as is in the discovery XML.
                    this.model = "HDS-3608-0001     ";
                    firmwarecode = "AADJC06";
                    name_attribute.Source = "HDS-3608";
                    break;
                case ScannerModels.DS3678:
                    this.model = "HDS-3678-0001     ";
                    firmwarecode = "AADKC06";
                    name_attribute.Source = "HDS-3678";
                    break;
                case ScannerModels.FLB3678:
                    this.model = "FLB3678-C100F3WW  ";
                    firmwarecode = "AACNC07";
                    break;
                case ScannerModels.DS4308XD:
                    this.model = "DS4308-XDH0007VZWW";
                    firmwarecode = "AADSC49";
                    break;
                default:
                    break;
            }

            type = TAG_SCANNER_SNAPI;
            guid = Guid.NewGuid();
            // For example, DS3608 gives "PAADJC06S00-001-R00"; an unlisted model leaves the code
            // empty, giving "PS00-001-R00", and keeps the model field unchanged.
            firmware = "P" + firmwarecode + "S00-001-R00";
            // The serial number is "1234" followed by the ID in three digits, e.g. ID 7 gives
            // "1234007", long enough for the API's serial number routes, and it is copied into
            // attribute 534 so reads of that attribute match discovery.
            serialnumber = "1234" + id.ToString("D3");

            attributes.Find(a => a.ID == SERIALNUMBER_ID).Source = serialnumber;
            
            // Load attributes to support
            LoadSupportedAttributes();
        }


        private void LoadSupportedAttributes()
        {
            string modelname = ModelType.ToString();
            string filename = modelname + ".txt";
            string[] attribs = File.ReadAllLines(filename);

            // Attribute IDs are matched as exact strings against the lines of "<model>.txt" in the
            // working directory, so stray whitespace on a line drops that attribute; a missing
            // file throws.
            attributes.RemoveAll(entry => !attribs.Contains(entry.ID)); // now attributes only contains supported attributes
        }
        #endregion
           
        
        // return the attributes
        public string GetSupportedAttributes()
        {
            string id_xml = string.Format("<scannerID>{0}</scannerID>\r\n", id);
            string serial_xml = string.Format("<serialnumber>{0}</serialnumber>\r\n", serialnumber);
            string guidxml = string.Format("<GUID>{0}</GUID>\r\n", guid);

            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n";
            xml += "<outArgs>" + id_xml;

            xml += "  <arg-xml>\r\n";
            xml += serial_xml;
            xml += guidxml;
            xml += "    <response>\r\n      <opcode>5000</opcode>\r\n";
            xml += "      <attrib_list>\r\n";
            foreach (ZebraAttribute attr in attributes)
            {
                xml += string.Format("        <attribute name=\"\">{0}</attribute>\r\n", attr.ID);
            }
            xml += "      </attrib_list>\r\n    </response>\r\n  </arg-xml>\r\n</outArgs>";
            return xml;
        }

        public static void ResetIDs()
        {
            NextScannerID = 1;
        }


        #region Content for <data> in scan data event

        /// <summary>
        /// Looks for arg_xml in xml. This function does not check if this attribute is supported
        /// </summary>
        /// <param name="inXML"></param>
        /// <returns></returns>
        public string SwitchMode(string inXML)
        {

            // if name == "DS3678", then the scanner does not accept SNAPI as mode switchin instruction
            if (!model.Contains("3678"))
            {
                string value = RaptorCommon.XML.GetInnerXml(inXML, "arg-string");

                if (value.StartsWith("XUA-45001-"))
                {
                    value = value.Substring("XUA-45001-".Length);

                    // A suffix that is not an integer is ignored; an integer outside the defined
                    // ScannerModes values still casts and becomes the type string as its number.
                    if (int.TryParse(value, out int result))
                    {
                        ScannerModes mode = (ScannerModes)result;

                        switch (mode)
                        {
                            // USB_CDC is reported as SSI, so a request for USB_CDC puts the type
                            // string at SSI and a later SSI request is treated as no change.
                            case ScannerModes.USB_CDC:
                                mode = ScannerModes.SSI;
                                break;
                            default:
                                break;
                        }

                        // Comparing against the current type stops a repeated switch to the same
                        // mode from raising another reset; without it, each identical request
                        // would drop and reconnect the scanner.
                        if(mode.ToString() == type )
                        {
                            // Avoid reset loop
                            return string.Empty;
                        }

                        type = mode.ToString();

                        Resetting = true; // RaptorServer has to react to resett state change
                        ScannerReset?.Invoke(this, new ScannerResetEventAgs(id));

                        // scanner wait time before reconnecting
                        Task.Run(() =>
                        {
                            // The delay reuses MAX_ATTRIBUTE_COUNT as a millisecond count, so the
                            // reset window lasts as long as that constant's value; ScannerReset
                            // fires twice, once with Resetting true and once after it returns to
                            // false.
                            Thread.Sleep(MAX_ATTRIBUTE_COUNT);
                            // reset back to normal state
                            Resetting = false;
                            ScannerReset?.Invoke(this, new ScannerResetEventAgs(id));
                        });
                    }
                }
            }
            
            return string.Empty;
        }


        /// <summary>
        /// Return the discovery XML string for this scanner.
        /// </summary>
        /// <returns></returns>
        public string GetDiscoveryXML()
        {
            string xml = "";
            // An empty result while resetting makes the client remove this scanner until the
            // second reset event.
            if (Resetting)
            {
                //This will indicate to MobilityDna to remove this scanner from parent.
                return xml;
            }

            // In HID keyboard mode the model, serial number, date and firmware are sent empty.
            if (type == TAG_SCANNER_HIDKB)
            {
                xml = string.Format("      <scanner type=\"{0}\">\r\n        <scannerID>{1}</scannerID>\r\n        <modelnumber>{2}</modelnumber>\r\n        <serialnumber>{3}</serialnumber>\r\n        <GUID>{4}</GUID>\r\n        <VID>{5}</VID>\r\n        <PID>{6}</PID>\r\n        <DoM>{7}</DoM>\r\n        <firmware>{8}</firmware>", type, id, "", "", guid, VID, PID, "", "");
            }
            else
            {
                xml = string.Format("      <scanner type=\"{0}\">\r\n        <scannerID>{1}</scannerID>\r\n        <modelnumber>{2}</modelnumber>\r\n        <serialnumber>{3}</serialnumber>\r\n        <GUID>{4}</GUID>\r\n        <VID>{5}</VID>\r\n        <PID>{6}</PID>\r\n        <DoM>{7}</DoM>\r\n        <firmware>{8}</firmware>", type, id, model, serialnumber, guid, VID, PID, "29SEP17", firmware);            
            }

            // Child scanners are nested only inside a non-HIDKB entry, each through its own
            // GetDiscoveryXML, so a resetting child contributes nothing.
            if (type != TAG_SCANNER_HIDKB)//hidkb need to be last scanner in
            {
                // Raptor PC Service allows a composite of hid & snapi
                foreach (MockScanner scanner in scanners)
                {
                    xml += scanner.GetDiscoveryXML();                    
                }
            }
            // else nothing to attach
            xml += "      </scanner>";
            return xml;
        }

        /// <summary>
        /// Return the XML string for the given attribute in this scanner.
        /// </summary>
        /// <param name="attrib_id"></param>
        /// <returns></returns>
        public string GetAttributeXML(int attrib_id)
        {
            ZebraAttribute attrib = attributes.Find(attr => attr.ID == attrib_id.ToString());

            if(attrib == null)
            {
                return "";
            }

            //Reading value from scanner SEGFAULT, might as well not send that attribute..            
            if (attrib.ZType == "X")
            {
                return "";
            }

            return string.Format("			  <attribute>\r\n				  <id>{0}</id>\r\n				  <name>{1}</name>\r\n				  <datatype>{2}</datatype>\r\n				  <permission>{3}</permission>\r\n				  <value>{4}</value>\r\n			  </attribute>", attrib.ID, "", attrib.ZType, attrib.Access, attrib.Source);
        }

        #endregion

        public bool SetAttribute(string attrib_id, string data_type, string value)
        {
            ZebraAttribute attribute = attributes.Find(attr => attr.ID == attrib_id);
            
            if (attribute == null)
            {
                return false;
            }

            // Only attributes whose access string contains "W" can be written; others always
            // return false.
            if(attribute.Access.Contains("W"))
            {

                switch (attribute.ZType)
                {
                    case "S":

                        // A string longer than Size is rejected, and so is any string attribute
                        // whose Size is not an integer.
                        if (int.TryParse(attribute.Size, out int max_length))
                        {
                            if(value.Length > max_length)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;

                    case "F": //integer with limited range and limited value list. Sometimes hex?
                    case "B":
                    case "W":
                        // When an enumeration list exists, the value must exactly match one
                        // entry's Value text and the numeric range is not checked.
                        if(attribute.En.Count > 0)
                        {
                            // only checkes for individual value assignement
                            if (!attribute.En.Exists(e=> e.Value == value))
                            {
                                return false;
                            }

                            break;
                        }                       
                        // Without an enumeration, Min, Max and the value must all parse as decimal
                        // integers, with both bounds inclusive; e.g. with range 0 to 10, "10"
                        // passes and "11" or "0x5" fails.
                        if (int.TryParse(attribute.Range.Max, out int max) && int.TryParse(attribute.Range.Min, out int min) && int.TryParse(value, out int num))
                        {
                            if (num > max || num < min)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;

                    case "A": //string with SGML format (never set so no way to test)..

                        return false;

                    case "X": // binary, but cannot set. Only read value...
                        // Type "X" reports success without storing the value.
                        return true;
                }

                // Types not listed in the switch are stored without any check.
                attribute.Source = value;
                return true;
            }
            
            return false;
        }

        public string GetAttributeValues(int[] attributes)
        {
            string response = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs>  <scannerID>5</scannerID>  <arg-xml>    <modelnumber>DS3678-DP2F003VZWW</modelnumber>    <serialnumber>170685230D0015  </serialnumber>    <GUID></GUID>    <response>      <opcode>5001</opcode>      <attrib_list>        <attribute>          <id>235</id>          <name></name>          <datatype>B</datatype>          <permission>RWP</permission>          <value>0</value>        </attribute>      </attrib_list>    </response>  </arg-xml></outArgs>";

            XmlDocument doc = new XmlDocument();
            // The returned text is a fixed sample reparsed and rewritten by XmlWriter, so it does
            // not depend on the requested IDs or this scanner's state.
            doc.LoadXml(response);

            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw))
                {
                    doc.WriteTo(writer);
                    writer.Flush();
                    return sw.GetStringBuilder().ToString();
                }
            }
        }


    }
}
