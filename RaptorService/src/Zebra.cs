/*
 * Queries Zebra scanner attributes through a CoreScanner object that the controller gets once from
 * the service in its constructor and then shares with subclasses. QueryAttributes builds an
 * attribute-list request XML and sends it through ExecCmd, repeating the call for certain
 * statuses. It then parses the reply XML into QueryResponse items, and QueryAttribute narrows that
 * list to a single value. A separate event-args type carries a scanner id with a string value.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using CoreScanner;

namespace RaptorService
{
    public class AttributeChangedEventArgs : EventArgs
    {
        public uint scanner_id;
        public string value;
        public AttributeChangedEventArgs(uint id, string val)
        {
            scanner_id = id;
            value = val;
        }
    }

    /**
     * \class CoreZebraController
     * 
     * Class for controlling and manipulating Zebra barcode scanners.
     */
    public abstract class CoreZebraController
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Can be null if the service returns none; ExecCmd checks it before every call.
        /// </summary>
        protected CCoreScanner _coreScanner;

        public CoreZebraController(IRaptorService service)
        {
            _coreScanner = service.GetScanner();
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so callers judge the outcome only from status
        /// and outXml.
        /// </summary>
        protected void ExecCmd(int opCode, ref string inXml, out string outXml, out int status, bool no_log = false)
        {
            outXml = "";
            status = 1;

            // Without a scanner, no command is sent, status becomes -1 and outXml stays empty.
            if (_coreScanner == null)
            {
                status = -1;
                return;
            }

            try
            {
                if (!no_log)
                {
                    _logger.Debug(string.Format("ExecCommand: opCode: {0}", opCode));
                }
                _coreScanner.ExecCommand(opCode, ref inXml, out outXml, out status);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("ExecCommand exception: {0}", e.Message));
            }
        }

        /// <summary>
        /// Joins the ids with commas, so {1, 2, 3} gives "1,2,3"; an empty array yields an empty
        /// attrib_list element.
        /// </summary>
        protected string AttrGetXML(uint id, int[] attrs)
        {
            var attr_string = attrs.Length > 0 ? attrs[0].ToString() : "";

            for (int i = 1; i < attrs.Length; ++i)
                attr_string += "," + attrs[i].ToString();

            return string.Format("<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list>{1}</attrib_list></arg-xml></cmdArgs></inArgs>", id, attr_string);

        }

        protected string GetScannerXML(uint id)
        {
            return string.Format("<inArgs><scannerID>{0}</scannerID></inArgs>", id);
        }

        public string QueryAttribute(int attr_id, uint scanner_id, bool nolog = false)
        {
            var result = QueryAttributes(new int[] { attr_id }, scanner_id, nolog);
            // The literal "Error." is returned whenever nothing was parsed, which covers empty
            // replies and parse failures.
            if (result.Count == 0)
                return "Error.";

            return result.First().value;
        }

        public List<QueryResponse> QueryAttributes(int[] attributes, uint scanner_id, bool nolog = false)
        {
            string inXML = AttrGetXML(scanner_id, attributes);
            string outXML = "";
            int status;
            // The counter caps the loop at three calls: the checks run with i at 1 and 2 (true),
            // then 3 (false).
            int i = 1;
            do
            {
                ExecCmd(5001, ref inXML, out outXML, out status, nolog);
                if (!nolog)
                {
                    _logger.Debug(string.Format("QueryAttribute status scanner {0}, attribs {1}: {2}", scanner_id, String.Join(",", attributes), ScannerDefines.LookupStatusCode(status)));
                }
            } while ((status == 120 || status == 117) && i++ < 3);

            // A null or empty reply gives an empty list whatever the status was.
            if (outXML != null && outXML != "")
            {
                try
                {
                    List<QueryResponse> resplist = new List<QueryResponse>();
                    XmlDocument pResXmlDoc = new XmlDocument();
                    pResXmlDoc.LoadXml(outXML);
                    // Each attribute element adds one response; a missing child leaves its field
                    // as "", unknown children are ignored, and a repeated child overwrites the
                    // earlier value.
                    foreach (XmlNode node in pResXmlDoc.GetElementsByTagName("attribute"))
                    {
                        string id = "";
                        string value = "";
                        string attribute_datatype = "";
                        foreach (XmlNode attrib_node in node.ChildNodes)
                        {
                            switch (attrib_node.Name)
                            {
                                case "id":
                                    id = attrib_node.InnerText.Trim();
                                    break;
                                case "datatype":
                                    attribute_datatype = attrib_node.InnerText.Trim();
                                    break;
                                case "value":
                                    value = attrib_node.InnerText.Trim();
                                    break;
                            }
                        }
                        resplist.Add(new QueryResponse { setting = id, value = value, type = attribute_datatype });
                    }
                    return resplist;

                }
                catch (Exception e)
                {
                    // After a parse error, any responses built so far are dropped and the empty
                    // list below is returned.
                    _logger.Error("QueryAttributes:  Failed to parse response.", e);

                }
            }

            return new List<QueryResponse>();
        }
    }

}
