/*
 * Keeps the in-memory tree of attached scanners and answers lookups by serial number, GUID or id.
 * GetDeviceTopology asks the driver for opcode 5006 and parses the XML into Scanner objects,
 * recursing for scanners nested under cradles. It fills in each scanner from the scanner database
 * and release parts, then appends devices held by the firmware update manager. Per-id DeviceState
 * objects are kept across rebuilds in _deviceStates. PnP events rebuild the tree under a static
 * lock and are then passed on, while RMD events of type 15 start firmware launches.
 */
using CoreScanner;
using log4net;
using Newtonsoft.Json;
using RaptorCommon;
using RaptorPipes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace RaptorService
{
    public class ZebraDeviceList : CoreZebraController, IEnumerator, IEnumerable, IDisposable
    {
        /// <summary>
        /// The lock is static, so every instance shares it. The plug-and-play handler and a global
        /// exit mode change take it around a topology rebuild.
        /// </summary>
        private static object TopologyLock = new Object();
        /// <summary>
        /// Top-level devices from the last rebuild plus the firmware-update devices appended after
        /// it; GetDeviceTopology clears and refills this list.
        /// </summary>
        private List<Scanner> _devices;
        private static readonly ILog _logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private FirmwareUpdateManager fwUpdateManager;
        /// <summary>
        /// Counts every recognised scanner element during a rebuild, nested ones included; used
        /// only for logging.
        /// </summary>
        private int _deviceCount;
        /// <summary>
        /// Keyed by scanner id and never cleared, so a rebuilt Scanner gets back the state stored
        /// for its id, including snapshot mode, the initialized flag and the parent id.
        /// </summary>
        private Dictionary<uint, DeviceState> _deviceStates;
        /// <summary>
        /// Per-GUID records that hold the global exit mode and the stored copy used to fill in HID
        /// keyboard details.
        /// </summary>
        private ScannerDatabase _scannerDatabase;
        private PartList _releaseParts;
        private DataCache _dataCache;

        /// <summary>
        /// Stored in the scanner database rather than on this object; within this class only
        /// SetExitMode changes it.
        /// </summary>
        public ScannerDefines.ScannerModes GlobalExitMode {
            get {
                return _scannerDatabase.GlobalExitMode;
            }
            private set {
                _scannerDatabase.GlobalExitMode = value;
            }
        }

        /// <summary>
        /// Raised by OnPNPEvent after each rebuild, with the driver's original arguments.
        /// </summary>
        public event _ICoreScannerEvents_PNPEventEventHandler CoreScannerPNPEvent;

        /// <summary>
        /// Subscribes to driver events only when the base class supplied a scanner, then builds the
        /// topology at once, so the list is populated when construction returns unless the topology
        /// call fails.
        /// </summary>
        public ZebraDeviceList(IRaptorService service, DataCache dataCache)
            : base(service)
        {
            _devices = new List<Scanner>();
            _deviceStates = new Dictionary<uint, DeviceState>();
            _scannerDatabase = new ScannerDatabase();
            _releaseParts = new PartList(Path.Combine(ConfigManager.GetProductFilePath(), "firmware"));
            _dataCache = dataCache;
            fwUpdateManager = new FirmwareUpdateManager(this, service);
            if (_coreScanner != null)
            {
                _coreScanner.PNPEvent += OnPNPEvent;
                _coreScanner.ScanRMDEvent += OnScanRMDEvent;
            }
            GetDeviceTopology();
        }

        public void Dispose()
        {
            _scannerDatabase.Dispose();
        }

        public IFirmwareUpdater GetFirmwareUpdater()
        {
            return fwUpdateManager;
        }

        /// <summary>
        /// An empty serial number sets the global exit mode and rebuilds the topology under the
        /// shared lock. Otherwise the mode is set on that scanner and cached by id. When the
        /// scanner has a base station, the base station gets the same mode and is the record saved
        /// to the database; otherwise the scanner itself is saved. An unknown serial number does
        /// nothing.
        /// </summary>
        public void SetExitMode(ScannerDefines.ScannerModes mode, string reader_sn = "")
        {
            if(reader_sn == "")
            {
                this.GlobalExitMode = mode;
                lock (TopologyLock)
                {
                    GetDeviceTopology();
                }
            }
            else
            {
                Scanner scanner;
                if(this.ScannerExists(reader_sn, out scanner))
                {
                    scanner.SetExitMode(mode);
                    _dataCache.AddModeToCache(scanner.id, mode.ToString());
                    Scanner basestation;
                    if(this.ScannerExists(scanner.device_state.parent_scanner_id, out basestation))
                    {
                        basestation.SetExitMode(mode);
                        _dataCache.AddModeToCache(basestation.id, mode.ToString());
                        _scannerDatabase.AddScanner(basestation);
                    }
                    else
                    {
                        _scannerDatabase.AddScanner(scanner);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns an empty string, after logging a warning, when the release part lookup throws.
        /// </summary>
        public string GetFilePath(ScannerModels model) {
            try
            {
                return _releaseParts.GetFilePath(model);
            }
            catch(Exception e)
            {
                _logger.Warn("Exception getting filepath to firmware for model: "+e.Message);
            }
            return "";
        }

        public bool MoveNext()
        {
            return false;
        }

        public void Reset()
        {
           
        }

        public object Current
        {
            get
            {
                return _devices[0];
            }
        }

        /// <summary>
        /// Yields every scanner using a stack of lists: a whole list is yielded before any child
        /// list is popped, and child lists come out in reverse order of their parents. For
        /// top-level A with child a1 and B with child b1, the order is A, B, b1, a1. Unlike
        /// FindScanner, this walk reaches any depth.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            Stack<List<Scanner>> connections = new Stack<List<Scanner>>();
            connections.Push(_devices);

            while (connections.Count > 0)
            {
                List<Scanner> next_source = connections.Pop();
                foreach(Scanner s in next_source)
                {
                    yield return s;
                    
                    connections.Push(s.scanners);
                }
            }
        }

        /// <summary>
        /// Queries attribute 206 for the device; a reply of "Error." becomes "--", and surrounding
        /// whitespace is trimmed.
        /// </summary>
        public string GetDeviceName(uint id)
        {
            string name = "";
            name = QueryAttribute(206, id);
            if (name == "Error.") name = "--";

            return name.TrimStart().TrimEnd();
        }
        
        /// <summary>
        /// Clearing snapshot_mode releases any thread spinning in SnapshotModeWait for this
        /// scanner.
        /// </summary>
        public void SetDecodeMode(string reader_sn)
        {
            Scanner scanner;
            if (this.ScannerExists(reader_sn, out scanner))
            {
                _logger.Info("Unsetting Snapshot Mode for "+ scanner.serialnumber);
                scanner.device_state.snapshot_mode = false;
            }
        }

        /// <summary>
        /// Sets the flag that SnapshotWait spins on; it is stored on the scanner's DeviceState,
        /// which _deviceStates hands back after a rebuild.
        /// </summary>
        public void SetSnapshotMode(string reader_sn)
        {
            Scanner scanner;
            if(this.ScannerExists(reader_sn, out scanner)) {
                _logger.Info("Setting Snapshot Mode for "+ scanner.serialnumber);
                scanner.device_state.snapshot_mode = true;
            }
        }

        /// <summary>
        /// Blocks the caller with no timeout until snapshot_mode is cleared, unless the model is
        /// image locked, in which case it returns at once.
        /// </summary>
        private void SnapshotWait(Scanner scanner)
        {
            if(!ScannerPartNumber.IsModelImageLocked(scanner.ModelType))
            {
                SpinWait.SpinUntil(() => !scanner.device_state.snapshot_mode);
            }
        }

        /// <summary>
        /// An unknown serial number or id returns immediately without waiting.
        /// </summary>
        public void SnapshotModeWait(string reader_sn)
        {
            Scanner scanner;
            if (this.ScannerExists(reader_sn, out scanner))
            {
                SnapshotWait(scanner);
            }
        }
        
        public void SnapshotModeWait(uint reader_id)
        {
            Scanner scanner;
            if(this.ScannerExists(reader_id, out scanner))
            {
                SnapshotWait(scanner);
            }
        }
        
        /// <summary>
        /// Refreshes the name by querying the device again; ignored when the id isn't found.
        /// </summary>
        public void OnCustomNameAttributeChanged(Object sender, AttributeChangedEventArgs e)
        {
            Scanner scanner = FindScannerByID(e.scanner_id);
            if(scanner != null)
            {
                scanner.name = this.GetDeviceName(e.scanner_id);
            }
        }

        public Scanner FindScannerBySN(string reader_sn)
        {
            return FindScanner(delegate (Scanner s) { return s.serialnumber == reader_sn; });
        }

        public Scanner FindScannerByGuid(Guid reader_guid)
        {
            return FindScanner(delegate (Scanner s) { return s.guid == reader_guid; });
        }

        public Scanner FindScannerByID(uint reader_id)
        {
            return FindScanner(delegate (Scanner s) { return s.id == reader_id; });
        }

        /// <summary>
        /// Searches the topology list first, then the firmware update list, and returns the first
        /// match. Each top-level scanner is tested before its direct children, and the children are
        /// checked only when the parent didn't match; grandchildren are never examined. Returns
        /// null when nothing matches.
        /// </summary>
        private Scanner FindScanner(Func<Scanner,bool> compare)
        {
            Scanner foundScanner = null;

            List<List<Scanner>> TopologyAndFWUpdateScanners = new List<List<Scanner>>();
            TopologyAndFWUpdateScanners.Add(_devices);
            TopologyAndFWUpdateScanners.Add(fwUpdateManager.fwUpdateDevices);

            foreach (List<Scanner> ScannerList in TopologyAndFWUpdateScanners)
            {
                if (foundScanner != null)
                    break;

                foreach (Scanner scanner in ScannerList)
                {
                    if (foundScanner != null)
                        break;

                    if (compare(scanner))
                    {
                        foundScanner = scanner;
                    }

                    else if (scanner.scanners.Count > 0)
                    {
                        foreach (Scanner child_scanner in scanner.scanners)
                        {
                            if (compare(child_scanner))
                            {
                                foundScanner = child_scanner;
                                break;
                            }
                        }
                    }
                }
            }

            return foundScanner;
        }

        /// <summary>
        /// Each overload returns true with the scanner when the lookup finds one, and false with
        /// null otherwise.
        /// </summary>
        public bool ScannerExists(string reader_sn, out Scanner scanner)
        {
            return (scanner = FindScannerBySN(reader_sn)) != null;
        }

        public bool ScannerExists(Guid reader_guid, out Scanner scanner)
        {
            return (scanner = FindScannerByGuid(reader_guid)) != null;
        }

        public bool ScannerExists(uint reader_id, out Scanner scanner)
        {
            return (scanner = FindScannerByID(reader_id)) != null; 
        }

        /// <summary>
        /// True only when the scanner exists and a scanner with its parent id is also found; on
        /// success the out value is that base station, not the scanner itself.
        /// </summary>
        public bool BaseStationExists(uint reader_id, out Scanner scanner)
        {
            scanner = FindScannerByID(reader_id);
            if(scanner != null)
            {
                scanner = FindScannerByID(scanner.device_state.parent_scanner_id);
            }
            return scanner != null;
        }
        public Scanner this[string reader_sn]
        {
            get
            {
                return FindScannerBySN(reader_sn);
            }
        }

        public Scanner this[uint  reader_id]
        {
            get
            {
                return FindScannerByID(reader_id);
            }
        }

        public Scanner this[Guid  reader_guid]
        {
            get
            {
                return FindScannerByGuid(reader_guid);
            }
        }
        
        /// <summary>
        /// Returns the base station's state for a docked scanner. It returns the scanner's own
        /// state when the parent id is 0 or the parent isn't found by enumeration. An unknown
        /// serial number makes the indexer return null and the dereference throw, so a fresh
        /// DeviceState is returned after logging.
        /// </summary>
        public DeviceState GetBaseStation(string reader_sn)
        {
           try
           {
                if (this[reader_sn].device_state.parent_scanner_id == 0)
                    return this[reader_sn].device_state;

                uint basestationID = this[reader_sn].device_state.parent_scanner_id;
                foreach (Scanner scanner in this)
                {
                    if (scanner.device_state.scanner_id == basestationID)
                    {
                        return scanner.device_state;
                    }
                }

                return this[reader_sn].device_state;
            }
            catch(Exception e)
            {
                _logger.Error("Exception getting BaseStation DeviceState", e);
            }

            return new DeviceState();
        }

        /// <summary>
        /// Same walk as GetBaseStation but returns serial numbers; falls back to the given serial
        /// when there is no parent, the parent isn't found, or an exception is caught.
        /// </summary>
        public string GetBaseStationSN(string reader_sn)
        {
            try
            {
                if (this[reader_sn].device_state.parent_scanner_id == 0)
                    return reader_sn;

                uint basestationID = this[reader_sn].device_state.parent_scanner_id;
                foreach (Scanner scanner in this)
                {
                    if (scanner.device_state.scanner_id == basestationID)
                    {
                        return scanner.serialnumber;
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error("Exception getting BaseStation SN: " + reader_sn, e);
            }

            return reader_sn;
            
        }

        /// <summary>
        /// Returns the first scanner, in enumeration order, whose parent id equals this scanner's
        /// id, or the scanner itself when no such child exists.
        /// </summary>
        public Scanner GetChildScanner(string reader_sn)
        {
            uint reader_id = this[reader_sn].device_state.scanner_id;
            foreach (Scanner scanner in this)
            {
                if(scanner.device_state.parent_scanner_id == reader_id)
                {
                    return scanner;
                }
            }
            return this[reader_sn];
        }

        /// <summary>
        /// Same search keyed directly by id; when no child is found, the result is the scanner with
        /// that id, or null if there is none.
        /// </summary>
        public Scanner GetChildScanner(uint reader_id)
        {
            foreach (Scanner scanner in this)
            {
                if (scanner.device_state.parent_scanner_id == reader_id)
                {
                    return scanner;
                }
            }
            return this[reader_id];
        }
        
        /// <summary>
        /// Returns the first child's serial number, or the given serial when there is no child or
        /// the lookup throws.
        /// </summary>
        public string GetChildSN(string reader_sn)
        {
            try
            {
                uint reader_id = this[reader_sn].device_state.scanner_id;
                foreach (Scanner scanner in this)
                {
                    if (scanner.device_state.parent_scanner_id == reader_id)
                    {
                        return scanner.serialnumber;
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error( "Error getting Child SN: " + reader_sn, e);
            }
            return reader_sn;
        }

        /// <summary>
        /// Completes a freshly parsed scanner from the database record with the same GUID. A
        /// scanner whose DeviceState isn't yet initialized takes the stored exit mode and is marked
        /// initialized, so this happens only the first time its id's state is seen. For USB HID
        /// keyboard scanners, identity fields come from the stored record, and the record's
        /// children get its exit mode, this type and the DeviceState for their id. Revision
        /// comparison and image lock are set last for every scanner, and failures are only logged.
        /// </summary>
        private void UpdateScannerInfo(Scanner source)
        {
            Scanner global = _scannerDatabase.FindScanner(source.guid);
            if(source.device_state.initialized == false)
            {
                source.SetExitMode(global.GetExitMode());
                source.device_state.initialized = true;
            }
            if(source.type == "USBHIDKB")
            {
                _logger.Debug("Updating Scanner info for device guid: "+ source.guid);
                // An empty GUID on the stored record leaves the parsed fields untouched and skips
                // the child handling and revision comparison below.
                if (global.guid == Guid.Empty)
                    return;

                source.serialnumber = global.serialnumber;
                source.mfgDate = global.mfgDate;
                source.model = global.model;
                source.firmware = global.firmware;
                source.name = global.name;

                try
                {
                    foreach (Scanner scanner in global.scanners)
                    {
                        scanner.SetExitMode(global.GetExitMode());
                        scanner.type = source.type;
                        // Children with id 0 get no DeviceState attached here.
                        if (scanner.id != 0)
                        {
                            if (_deviceStates.ContainsKey(scanner.id))
                            {
                                scanner.SetDeviceState(_deviceStates[scanner.id]);
                            }
                            else
                            {
                                scanner.SetDeviceState(new DeviceState());
                                scanner.device_state.scanner_id = scanner.id;
                                _deviceStates[scanner.id] = scanner.device_state;
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    _logger.Warn("Exception setting child exitMode: ",e);
                }
            }
            
            try {
                source.rev_compare = _releaseParts.ComparePart(source.firmware);
                source.ImageLock = ScannerPartNumber.IsModelImageLocked(source.ModelType);
            } catch(Exception e)
            {
                _logger.Warn("Exception comparing Revision: "+e.Message);
            }
        }
        
        public List<Scanner> GetScanners()
        {
            return _devices;
        }

        /// <summary>
        /// Rebuilds _devices from the driver's topology reply, keeping the previous list when the
        /// status is not OK. Cradles that now report children are removed from the firmware update
        /// list, and whatever remains there is appended to _devices as top-level entries.
        /// SetExitMode and OnPNPEvent call this under TopologyLock.
        /// </summary>
        public void GetDeviceTopology()
        {
            _logger.Info("Parsing Device Topology");
            string inXml = "<inArgs></inArgs>";
            string outXml;
            int status;
            this.ExecCmd(5006, ref inXml, out outXml, out status);
            if(status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
            {
                _logger.Error("Failed to get Device Topology: " + ScannerDefines.LookupStatusCode(status));
                return;
            }
            _devices.Clear();
            _deviceCount = 0;
            ParseDeviceTopology(outXml);
            foreach(Scanner scanner in _devices)
            {
                if (scanner.IsCradle() && scanner.scanners.Count > 0)
                {
                    int removed = fwUpdateManager.RemoveScanner(scanner.guid);
                    _logger.Debug(removed.ToString() + " scanner entries found and removed from _fwUpdateDevices.");
                }
            }

            foreach (Scanner fw_scanner in fwUpdateManager.fwUpdateDevices)
            {
                _logger.Debug("Adding mock FW update device to _devices guid: " + fw_scanner.guid);
                _devices.Add(fw_scanner);
            }
            _logger.Info(fwUpdateManager.fwUpdateDevices.Count.ToString() + " devices in firmware update");
            _logger.Info(_deviceCount.ToString() + " devices found.");
        }

        /// <summary>
        /// Fills scanner from a reader positioned inside that scanner's element and returns at the
        /// next scanner end tag. A nested element whose type is one of the nine recognised
        /// connection types starts a child, and the recursive call consumes that child's end tag
        /// before this level resumes. Text goes to the field named by the most recent element. On
        /// return, the scanner's DeviceState records its id and each child records this scanner as
        /// its parent.
        /// </summary>
        public void ParseScannerFromXmlReader(XmlTextReader xmlReader, Scanner scanner)
        {
            String currentElementName = "";
            String currentValue = "";
            Scanner childScanner = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        currentElementName = xmlReader.Name.TrimEnd(); 
                        String scannerType = xmlReader.GetAttribute("type");
                        if (xmlReader.HasAttributes)
                        {
                            if (scannerType == "SNAPI"
                                || scannerType == "SSI"
                                || scannerType == "NIXMODB"
                                || scannerType == "USBIBMHID"
                                || scannerType == "USBOPOS"
                                || scannerType == "USBIBMTT"
                                || scannerType == "USBIBMSCALE"
                                || scannerType == "SSI_BT"
                                || scannerType == "USBHIDKB")
                            {
                                _deviceCount++;
                                childScanner = new Scanner();
                                childScanner.type = scannerType;
                                this.ParseScannerFromXmlReader(xmlReader, childScanner);
                                this.UpdateScannerInfo(childScanner);
                                _logger.Debug("ParseScannerFromXmlReader(): Adding child scanner guid: " 
                                               + childScanner.guid + " to parent guid: " + scanner.guid);

                                scanner.scanners.Add(childScanner);
                                this._scannerDatabase.AddScanner(childScanner);
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        currentElementName = xmlReader.Name.TrimEnd();
                        if (currentElementName == "scanner")
                        {
                            scanner.device_state.scanner_id = scanner.id;
                            foreach (Scanner child in scanner.scanners)
                            {
                                child.device_state.parent_scanner_id = scanner.id;
                            }
                            return;
                        }
                        break;
                    case XmlNodeType.Text:
                        currentValue = xmlReader.Value.TrimEnd();
                        switch (currentElementName)
                        {
                            // A known id reuses its stored DeviceState, while a new id gets a
                            // fresh state registered in _deviceStates; the device name is also
                            // queried here.
                            case "scannerID":
                                uint deviceId;
                                if (uint.TryParse(currentValue, out deviceId))
                                {
                                    scanner.id = deviceId;
                                    if (_deviceStates.ContainsKey(deviceId))
                                    {
                                        scanner.SetDeviceState(_deviceStates[deviceId]);
                                    }
                                    else
                                    {
                                        scanner.SetDeviceState(new DeviceState());
                                        scanner.device_state.scanner_id = deviceId;
                                        _deviceStates[deviceId] = scanner.device_state;
                                    }
                                    scanner.name = this.GetDeviceName(deviceId);
                                }
                                break;
                            case "serialnumber":
                                scanner.serialnumber = currentValue;
                                break;
                            case "modelnumber":
                                scanner.model = currentValue;
                                break;
                            case "GUID":
                                // Values shorter than 32 characters are forced into a 32-character
                                // GUID: cut or zero-padded to 16 characters, then a fixed
                                // 16-character suffix is appended. "ABC" becomes
                                // "ABC0000000000000" plus the suffix. A value that still doesn't
                                // parse leaves scanner.guid unchanged.
                                if (currentValue.Length < 32) {
                                    if(currentValue.Length < 16)
                                    {
                                        currentValue = currentValue.PadRight(16, '0');
                                    }

                                    if(currentValue.Length > 16)
                                    {
                                        currentValue = currentValue.Substring(0, 16);
                                    }

                                    currentValue = currentValue + "7852290676ece2d7";
                                }
                                Guid device_guid;
                                if (Guid.TryParse(currentValue, out device_guid))
                                {
                                    scanner.guid = device_guid;
                                }
                                break;
                            case "port":
                                scanner.port = currentValue;
                                break;
                            case "firmware":
                                scanner.firmware = currentValue;
                                // The firmware string also sets ModelType through the part number
                                // lookup.
                                scanner.ModelType = ScannerPartNumber.LookupProduct(scanner.firmware);
                                break;
                            case "DoM":
                                scanner.mfgDate = currentValue;
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reads top-level scanner elements only. Each recognised one is handed to
        /// ParseScannerFromXmlReader, which consumes through its end tag, so nested scanners never
        /// reach this loop. Any exception is logged and ends parsing, leaving the devices added so
        /// far in place.
        /// </summary>
        public void ParseDeviceTopology(String xml)
        {
            try
            {
                XmlTextReader xmlReader = new XmlTextReader(new System.IO.StringReader(xml));
                xmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
                // A document containing a DTD raises an exception, which the catch below logs.
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;

                Scanner scanner = null;

                while (xmlReader.Read())
                {
                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            String currentElementName = xmlReader.Name.TrimEnd();
                            String scannerType = xmlReader.GetAttribute("type");
                            if (xmlReader.HasAttributes)
                            {
                                if (scannerType == "SNAPI"
                                    || scannerType == "SSI"
                                    || scannerType == "NIXMODB"
                                    || scannerType == "USBIBMHID"
                                    || scannerType == "USBOPOS"
                                    || scannerType == "USBIBMTT"
                                    || scannerType == "USBIBMSCALE"
                                    || scannerType == "SSI_BT"
                                    || scannerType == "USBHIDKB")
                                {
                                    _deviceCount++;
                                    scanner = new Scanner();
                                    scanner.type = scannerType;
                                    this.ParseScannerFromXmlReader(xmlReader, scanner);
                                    this.UpdateScannerInfo(scanner);
                                    _logger.Debug("ParseDeviceTopology(): Adding device guid: " + scanner.guid + " to _devices");
                                    _devices.Add(scanner);
                                    this._scannerDatabase.AddScanner(scanner);
                                }
                            }
                            break;
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error("Failure parsing device topology: "+e.Message);
            }
        }

        /// <summary>
        /// Handles driver plug-and-play notifications. For an arrival (type 0), each listed scanner
        /// id has its firmware update flag reset, and then the whole topology is rebuilt under
        /// TopologyLock for any event type. CoreScannerPNPEvent subscribers are notified after the
        /// lock is released, by which time the rebuild has completed.
        /// </summary>
        private void OnPNPEvent(short eventType, ref string ppnpData)
        {
            string event_text = (eventType == 0) ? "Connected" : "Disconnected";
            _logger.Debug("PNPEvent " + event_text + ": " + ppnpData);
            String guid = XML.GetGuid(ppnpData);
            XmlDocument pnp_xml = new XmlDocument();
            // Malformed event XML throws here, before the lock is taken or the topology rebuilt.
            pnp_xml.LoadXml(ppnpData);
            var pnp_nodes = pnp_xml.GetElementsByTagName("scannerID");
            
            lock (TopologyLock)
            {
                foreach (var node in pnp_nodes)
                {
                    var scanner_id = ((XmlNode)node).InnerText;
                    switch (eventType)
                    {
                        //Added
                        case 0:
                            fwUpdateManager.ResetFWUpdateFlag(scanner_id);
                            break;
                        //Removed
                        case 1:                            
                            break;
                    }
                }

                GetDeviceTopology();
            }
            

            if (CoreScannerPNPEvent != null) CoreScannerPNPEvent(eventType, ref ppnpData);
        }

        /// <summary>
        /// Acts only on event type 15: each scannerID in its XML that parses as an unsigned integer
        /// starts a firmware launch for that id, and any other id is skipped.
        /// </summary>
        private void OnScanRMDEvent(short eventType, ref string prmdData)
        {
            if (eventType == 15)
            {
                XmlDocument rmd_xml = new XmlDocument();
                rmd_xml.LoadXml(prmdData);
                var rmd_nodes = rmd_xml.GetElementsByTagName("scannerID");
                foreach (var node in rmd_nodes)
                {
                    var xml_node_scanner_id = ((XmlNode)node).InnerText;
                    uint deviceId;
                    if (uint.TryParse(xml_node_scanner_id, out deviceId))
                    {
                        fwUpdateManager.LaunchFirmware(deviceId);
                    }
                }
            }
        }
    }
}
