/*
 * Stands in for the CoreScanner driver with a fixed set of simulated scanners and answers
 * synchronous ExecCommand calls with canned or generated XML. The constructor loads attribute
 * settings and builds three top-level mock scanners, one of them holding a child. It also wires
 * each scanner's reset notification to OnScannerReset, which raises PNPEvent. ExecCommand
 * dispatches by opcode: topology and attribute requests find the target scanner from the scannerID
 * in the input XML through GetScanner, then hand off to that MockScanner to produce XML or apply
 * values. Unlisted opcodes and the unimplemented driver calls throw NotImplementedException.
 */
using CoreScanner;
using log4net;
using RaptorCommon;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace RaptorService
{
    public class MockDevice : CCoreScanner
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //CoreScanner Events
        public event _ICoreScannerEvents_PNPEventEventHandler PNPEvent;
        public event _ICoreScannerEvents_ImageEventEventHandler ImageEvent;
        public event _ICoreScannerEvents_VideoEventEventHandler VideoEvent;
        public event _ICoreScannerEvents_BarcodeEventEventHandler BarcodeEvent;
        public event _ICoreScannerEvents_CommandResponseEventEventHandler CommandResponseEvent;
        public event _ICoreScannerEvents_ScanRMDEventEventHandler ScanRMDEvent;
        public event _ICoreScannerEvents_IOEventEventHandler IOEvent;
        public event _ICoreScannerEvents_ScannerNotificationEventEventHandler ScannerNotificationEvent;
        public event _ICoreScannerEvents_BinaryDataEventEventHandler BinaryDataEvent;
        public event _ICoreScannerEvents_ParameterBarcodeEventHandler ParameterBarcode;


        /// <summary>
        /// Filled from settings-config.json by the constructor, after which the entry with ID "206"
        /// has its Source overwritten.
        /// </summary>
        public List<ZebraAttribute> attributes;
        /// <summary>
        /// Top-level simulated devices, with children in each entry's scanners list; lookups and
        /// reset subscriptions here reach only one level below these.
        /// </summary>
        public List<MockScanner> mock_scanners;

        public MockDevice()
        {
            RaptorServer.LoadJsonFile("settings-config.json", ref attributes);
            // Requires the loaded settings to contain an entry with ID "206"; otherwise Find
            // yields null and the assignment throws.
            attributes.Find(attr => attr.ID == "206").Source = "HDS-Mock";

            MockScanner.ResetIDs();
            // The FLB3678 entry becomes a parent with one DS3678 child, giving the topology one
            // nested scanner beside two entries that get no children here.
            MockScanner flb = new MockScanner(ScannerModels.FLB3678);
            flb.scanners.Add(new MockScanner(ScannerModels.DS3678));
            mock_scanners = new List<MockScanner>{
                new MockScanner(ScannerModels.DS3608),
                flb,
                new MockScanner(ScannerModels.DS4308XD)
            };

            // Only parents and their direct children are subscribed, so a scanner nested deeper
            // would raise no PNP event through this device.
            foreach (MockScanner scanner in mock_scanners)
            {
                scanner.ScannerReset += OnScannerReset;
                foreach (MockScanner child in scanner.scanners)
                {
                    child.ScannerReset += OnScannerReset;
                }
            }

        }

        /// <summary>
        /// Open and Close do nothing and report status 0, so callers always see success.
        /// </summary>
        public void Open(int appHandle, Array sfTypes, short lengthOfTypes, out int status)
        {
            status = 0;
        }

        public void Close(int appHandle, out int status)
        {
            status = 0;
        }

        public void GetScanners(out short numberOfScanners, Array sfScannerIDList, out string outXML, out int status)
        {
            throw new NotImplementedException("GetScanners Mock implementation TBD");
        }

        /// <summary>
        /// The opcode selects a handler. Every handled opcode reports status 0 except the two
        /// set-attribute opcodes, whose status comes from SetAttributeValues. inXML is read but
        /// never replaced.
        /// </summary>
        public void ExecCommand(int opcode, ref string inXML, out string outXML, out int status)
        {
            switch (opcode)
            {
                case 1001: //Register for events
                    outXML = RegisterForEvents();
                    status = 0;
                    break;
                case 1000: //Version
                    // Fixed version reply, not taken from any mock scanner.
                    outXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs>  <arg-xml>    <arg-string>3.2.1</arg-string>  </arg-xml></outArgs>";
                    status = 0;
                    break;
                case 5006: // Device Topology
                    outXML = BuildTopology();
                    status = 0;
                    break;
                case 5001:
                    outXML = GetAttributeValues(inXML, opcode);
                    status = 0;
                    break;
                case 5000:
                    outXML = GetSupportedAttributes(inXML);
                    status = 0;
                    break;
                case 6200:
                    outXML = SwitchMode(inXML);
                    status = 0;
                    break;
                // 5004 and 5005 take the same path here, and neither returns output XML.
                case 5004:
                    outXML = null;
                    status = SetAttributeValues(inXML, opcode);
                    break;
                case 5005:
                    outXML = null;
                    status = SetAttributeValues(inXML, opcode);
                    break;
                // Any opcode not listed throws instead of returning an error status.
                default:
                    throw new NotImplementedException("Mock Implementation not available for opcode " + opcode);
            }

        }

        public void ExecCommandAsync(int opcode, ref string inXML, out int status)
        {
            throw new NotImplementedException("ExecCommandAsync Mock implementation TBD");
        }

        /// <summary>
        /// Builds a PnP notification for the scanner that raised the reset and forwards it through
        /// PNPEvent. While the scanner is resetting, the event type is 1 and the status 0;
        /// otherwise the type is 0 and the status 1. ZebraDeviceList logs type 0 as connected and
        /// any other type as disconnected, so a reset appears as a removal followed by an arrival.
        /// </summary>
        private void OnScannerReset(object sender, ScannerResetEventAgs e)
        {
            // The sender must be a MockScanner, because the event args' id is not used.
            MockScanner scanner = sender as MockScanner;
            String pnp_xml;
            int pnp_status = scanner.Resetting ? 0 : 1;
            short pnp_event_type = (short)(scanner.Resetting ? 1 : 0);
            // For the HID keyboard type the model and serial number elements are sent empty; other
            // types carry the scanner's own values.
            if (scanner.type == ScannerDefines.TAG_SCANNER_HIDKB)
            {
                pnp_xml = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<outArgs>\r\n  <arg-xml>\r\n    <scanners>\r\n      <scanner type=\"{0}\">\r\n        <scannerID>{1}</scannerID>\r\n        <modelnumber>{2}</modelnumber>\r\n        <serialnumber>{3}</serialnumber>\r\n        <GUID>{4}</GUID>\r\n      </scanner>\r\n    </scanners>\r\n    <status>{5}</status>\r\n  </arg-xml>\r\n</outArgs>", scanner.type, scanner.id, "", "", scanner.guid, pnp_status);
            }
            else
            {
                pnp_xml = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<outArgs>\r\n  <arg-xml>\r\n    <scanners>\r\n      <scanner type=\"{0}\">\r\n        <scannerID>{1}</scannerID>\r\n        <modelnumber>{2}</modelnumber>\r\n        <serialnumber>{3}</serialnumber>\r\n        <GUID>{4}</GUID>\r\n      </scanner>\r\n    </scanners>\r\n    <status>{5}</status>\r\n  </arg-xml>\r\n</outArgs>", scanner.type, scanner.id, scanner.model, scanner.serialnumber,scanner.guid, pnp_status);
            }
            // Nothing is sent when no handler is attached.
            if (PNPEvent != null)
            {
                this.PNPEvent(pnp_event_type, ref pnp_xml);
            }
        }

        private string RegisterForEvents()
        {
            return "";
        }

        /// <summary>
        /// Wraps each top-level scanner's discovery XML in one outArgs/scanners envelope; any
        /// children appear only as each GetDiscoveryXML emits them.
        /// </summary>
        private string BuildTopology()
        {
            string topology = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<outArgs>\r\n  <arg-xml>\r\n    <scanners>";
            foreach (MockScanner scanner in mock_scanners)
            {
                topology += scanner.GetDiscoveryXML();
            }
            topology += "    </scanners>\r\n  </arg-xml>\r\n</outArgs>";
            return topology;
        }

        /// <summary>
        /// Resolves the scannerID in the input XML to a mock, testing each parent before its direct
        /// children. Returns false with a null scanner when the id can't be read or matches
        /// nothing.
        /// </summary>
        private bool GetScanner(string inxml, out MockScanner scanner)
        {
            uint scanner_id;
            if (XML.GetID(inxml, out scanner_id))
            {
                foreach (MockScanner parent in mock_scanners)
                {
                    if (parent.id == scanner_id)
                    {
                        scanner = parent;
                        return true;
                    }
                    foreach (MockScanner child in parent.scanners)
                    {
                        if (child.id == scanner_id)
                        {
                            scanner = child;
                            return true;
                        }
                    }
                }
            }
            scanner = null;
            return false;
        }

        /// <summary>
        /// Returns an empty string whether or not the scanner was found, so an unknown id passes
        /// without any error.
        /// </summary>
        private string SwitchMode(string inxml)
        {
            MockScanner scanner;
            if (GetScanner(inxml, out scanner))
            {
                scanner.SwitchMode(inxml);
            }
            return "";
        }

        /// <summary>
        /// Empty string when the scanner id isn't matched.
        /// </summary>
        private string GetSupportedAttributes(string inxml)
        {
            MockScanner scanner;
            if (GetScanner(inxml, out scanner))
            {
                return scanner.GetSupportedAttributes();
            }
            return "";
        }

        /// <summary>
        /// Builds the get-values reply: a header with the scanner's id, model, serial number and
        /// the echoed opcode, then one fragment per requested attribute id from the scanner, then
        /// the closing tags. The GUID element is always empty, and the whole reply is an empty
        /// string when no scanner matches.
        /// </summary>
        private string GetAttributeValues(string inxml, int opcode)
        {
            string out_xml = "";
            MockScanner scanner;
            if (GetScanner(inxml, out scanner))
            {
                int[] attribute_ids = GetAttributes(inxml);
                out_xml = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<outArgs>\r\n  <scannerID>{0}</scannerID>\r\n  <arg-xml>\r\n\t  <modelnumber>{1}</modelnumber>\r\n\t  <serialnumber>{2}</serialnumber>\r\n\t  <GUID></GUID>\r\n\t  <response>\r\n\t\t  <opcode>{3}</opcode>\r\n\t\t  <attrib_list>", scanner.id, scanner.model, scanner.serialnumber, opcode);
                foreach (int attribute_id in attribute_ids)
                {
                    out_xml += scanner.GetAttributeXML(attribute_id);
                }
                out_xml += "\t\t  </attrib_list>\r\n\t  </response>\r\n  </arg-xml>\r\n</outArgs>";
            }
            return out_xml;
        }

        /// <summary>
        /// Reads comma-separated ids from the first attrib_list element. An entry that isn't an
        /// integer becomes 0, because TryParse writes 0 on failure, so "1,2,x" gives {1, 2, 0}.
        /// Returns null when the input has no attrib_list element.
        /// </summary>
        private int[] GetAttributes(string in_xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(in_xml);
            XmlNodeList attrib_lists = doc.GetElementsByTagName("attrib_list");
            if (attrib_lists.Count > 0)
            {
                string[] entries = attrib_lists[0].InnerText.Split(',');
                int[] attribute_ids = new int[entries.Length];
                int index = 0;
                foreach (string entry in entries)
                {
                    int.TryParse(entry, out attribute_ids[index++]);
                }
                return attribute_ids;
            }
            return null;
        }

        /// <summary>
        /// Applies every attribute element in the input to the matched scanner. Returns 0 only if
        /// the scanner was found and each SetAttribute call succeeded; a failure sets 1, but the
        /// remaining attributes are still applied. Each attribute element must have id, datatype
        /// and value children.
        /// </summary>
        private int SetAttributeValues(string inxml, int opcode)
        {
            int status = 0;
            MockScanner scanner;
            if (GetScanner(inxml, out scanner))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(inxml);
                XmlNodeList attribute_nodes = doc.SelectNodes("//attribute");
                if (attribute_nodes.Count > 0)
                {
                    foreach (XmlNode attribute in attribute_nodes)
                    {
                        string id = attribute["id"].InnerText;
                        string datatype = attribute["datatype"].InnerText;
                        string value = attribute["value"].InnerText;
                        if (!scanner.SetAttribute(id, datatype, value))
                        {
                            status = 1;
                        }
                    }
                }
            }
            else
            {
                status = 1;
            }
            return status;
        }
    }
    
    /// <summary>
    /// Event data for a scanner reset, holding the scanner's id.
    /// </summary>
    public class ScannerResetEventAgs : EventArgs
    {
        public uint id;
        public ScannerResetEventAgs(uint id) { this.id = id;  }

    }
}
