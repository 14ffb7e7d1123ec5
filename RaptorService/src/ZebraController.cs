/*
 * Drives barcode scanners through the CoreScanner driver object held by the base class. The
 * constructor installs the driver when no instance exists, opens it, registers for its events and
 * subscribes the handlers; Dispose removes the subscriptions and closes the driver. Commands and
 * attribute reads and writes are built as inArgs XML strings and sent through ExecCmd, and the
 * attribute write path calls per-attribute "changing" and "changed" handler tables around each
 * write. Driver callbacks for barcodes, images, binary data, notifications, firmware progress and
 * plug-and-play are turned into websocket events, stored in the DataCache and then broadcast.
 * State shared between these paths, such as image waits, parent image ids and capture flags, lives
 * on each device's device_state in the device list.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json;
using CoreScanner;
using System.Windows.Forms;
using System.IO;
using RaptorCommon;
using RaptorPipes;
using log4net;
using System.Text;

namespace RaptorService
{
    partial class ZebraController : CoreZebraController, IDisposable, IDeviceController
    {
        /// <summary>
        /// Whitelist of commands that BasicCommand will send and that IsBasicScannerCommand
        /// accepts. A command not listed here is refused by BasicCommand, which returns false
        /// without contacting the driver. SCANNER_ATTR_MSCAN also gets attribute writes in
        /// BasicCommand before it is sent.
        /// </summary>
        public static readonly ScannerDefines.ZebraCommands[] basic_scanner_commands = new ScannerDefines.ZebraCommands[]{
                ScannerDefines.ZebraCommands.RSM_ATTR_DEVICE_CLAIM,
                ScannerDefines.ZebraCommands.RSM_ATTR_DEVICE_RELEASE,
                ScannerDefines.ZebraCommands.RSM_ATTR_ABORT_BULK_FIRMWARE_UPDATE,
                ScannerDefines.ZebraCommands.RSM_ATTR_EXECUTE_PRE_PNP_CMD,
                ScannerDefines.ZebraCommands.RSM_ATTR_EXECUTE_POST_PNP_CMD,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_SCAN_DISABLE,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_SCAN_ENABLE,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_SCAN_CANCEL,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_BEEP,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_HOST_SERIAL_TRIGGER_ON,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_HOST_SERIAL_TRIGGER_OFF,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_IMAGE_SNAPSHOT,
                ScannerDefines.ZebraCommands.SNAPI_ATTR_EXECUTE_DEVICE_VIDEO_SNAPSHOT,
                ScannerDefines.ZebraCommands.SCANNER_ATTR_MSCAN,
                ScannerDefines.ZebraCommands.REBOOT,
                ScannerDefines.ZebraCommands.MGMT_ATTR_AIM_OFF,
                ScannerDefines.ZebraCommands.MGMT_ATTR_AIM_ON,
                ScannerDefines.ZebraCommands.MGMT_ATTR_EXECUTE_SET_PARAM_DEFAULTS
        };

        /// <summary>
        /// The seven attribute ids that GetAmbles queries in a single request. GetAmbles needs
        /// exactly as many responses as this array has entries, so adding or removing an id changes
        /// that check as well. ParseAmble and SetAmbles use the same code and category pairs.
        /// </summary>
        private static readonly int[] amble_attribs = {
                235,    // data format
                105,    // prefix key code
                99,     // prefix key category
                104,    // suffix 1 key code
                98,     // suffix 1 key category
                106,    // suffix 2 key code
                100     // suffix 2 key category
        };

        /// <summary>
        /// Static, so the nested envelope parser writes to the same logger as the controller.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private RaptorCommon.ConfigManager _configMgr;
        private ZebraDeviceList _devices;
        private IRaptorService _raptorService;
        private IFirmwareUpdater _firmware_updater;
        private DataCache _dataCache;
        private RaptorServer _server;
        /// <summary>
        /// Mirrors whether driver event registration is active. EventRegistration returns early
        /// when the requested state equals this flag, so the flag is changed only after the call.
        /// Setting it first would make the call do nothing.
        /// </summary>
        private bool _registerForEvents;
        /// <summary>
        /// Per attribute id, a multicast handler that SetAttribute invokes after the write has been
        /// sent, whatever the write status was.
        /// </summary>
        private Dictionary<int, AttributeChangedEventHandler> attribute_changed_events;
        /// <summary>
        /// Per attribute id, a multicast handler that SetAttribute invokes before the write is
        /// sent.
        /// </summary>
        private Dictionary<int, AttributeChangedEventHandler> attribute_changing_events;
        /// <summary>
        /// Set only by a successful Connect and cleared by Disconnect. Only one device is tracked,
        /// so Connect returns OK without a command whenever any device is already connected.
        /// </summary>
        public bool Connected
        {
            get;
            private set;
        }

        /// <summary>
        /// The device claimed by the last successful Connect, or null after Disconnect.
        /// </summary>
        public Scanner ScanDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// True once the driver object exists. This does not depend on whether Open succeeded.
        /// </summary>
        public bool IsCoreScannerInitialized
        {
            get { return (_coreScanner != null); }
        }

        /// <summary>
        /// When set, HandleBarcodeEvent prefixes each barcode value with "(Z)" or "(X)" to show
        /// which parsing path produced it.
        /// </summary>
        public readonly bool DebugModeDecoder;


        /// <summary>
        /// Opens the driver, registers for its events and reads the first topology.
        /// </summary>
        public ZebraController(RaptorServer server, DataCache dataCache, IRaptorService service)
            : base(service)
        {
            _server = server;
            _dataCache = dataCache;
            _raptorService = service;
            _configMgr = server.GetConfig();
            // This is a substring test on the configured Debug text, so the flag is on whenever
            // that text contains the name anywhere.
            DebugModeDecoder = _configMgr.config.Debug.Contains("DebugModeDecoder");
            attribute_changed_events = new Dictionary<int, AttributeChangedEventHandler>();
            attribute_changing_events = new Dictionary<int, AttributeChangedEventHandler>();
            // If the base class has no driver object yet, the bundled installer is run first. This
            // call blocks until the installer process exits, and only then is the driver object
            // requested from the service.
            if (_coreScanner == null)
            {
                InstallZebraDrivers();
                _coreScanner = service.GetScanner();
            }
            // When the driver object is still null, opening and event wiring are skipped. The
            // device list and attribute handlers below are still set up.
            if (_coreScanner != null)
            {
                int status;
                // The open status is only logged, and construction continues whatever the status
                // is.
                _coreScanner.Open(0, new short[] { 1 }, 1, out status);
                _logger.Info("CoreScanner open: " + ScannerDefines.LookupStatusCode(status));
                // Runs while _registerForEvents is still false so the registration command is
                // actually sent. The flag is set on the next line.
                EventRegistration(true);
                _registerForEvents = true;
                _coreScanner.BarcodeEvent += OnBarcodeEvent;
                _coreScanner.ImageEvent += OnImageEvent;
                _coreScanner.ScannerNotificationEvent += OnScannerNotificationEvent;
                _coreScanner.CommandResponseEvent += OnCommandResponseEvent;
                _coreScanner.ScanRMDEvent += OnScanRMDEvent;
                _coreScanner.BinaryDataEvent += OnBinaryDataEvent;
            }
            // Built after the driver is opened. Its plug-and-play events are routed to OnPNPEvent,
            // and it supplies the firmware updater used by UpdateFirmware and AbortUpdateFirmware.
            _devices = new ZebraDeviceList(service, dataCache);
            _devices.CoreScannerPNPEvent += OnPNPEvent;
            _firmware_updater = _devices.GetFirmwareUpdater();
            // Writes to attribute 206 notify the device list's custom-name handler. Attribute 6001
            // gets a before-write handler that records a mode switch and an after-write handler
            // that writes attribute 6003.
            RegisterForAttributeChange(206, _devices.OnCustomNameAttributeChanged);
            RegisterForAttributeChanging(6001, OnDefaultScannerCommandBefore);
            RegisterForAttributeChange(6001, OnCallMscanFunctionRequired);
            // Installer progress from the service is forwarded to the web UI as
            // UpdateWebLinkPCEvent messages.
            _raptorService.InstallerStartedEvent += OnInstallerStarted;
            _raptorService.InstallerCompletedEvent += OnInstallerCompleted;
        }

        /// <summary>
        /// Removes the service, device-list and driver subscriptions made by the constructor,
        /// unregisters driver events and closes the driver. The attribute handler tables are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            _raptorService.InstallerStartedEvent -= OnInstallerStarted;
            _raptorService.InstallerCompletedEvent -= OnInstallerCompleted;
            _devices.CoreScannerPNPEvent -= OnPNPEvent;
            if (_coreScanner != null)
            {
                _coreScanner.BarcodeEvent -= OnBarcodeEvent;
                _coreScanner.ImageEvent -= OnImageEvent;
                _coreScanner.ScannerNotificationEvent -= OnScannerNotificationEvent;
                _coreScanner.CommandResponseEvent -= OnCommandResponseEvent;
                _coreScanner.ScanRMDEvent -= OnScanRMDEvent;
                _coreScanner.BinaryDataEvent -= OnBinaryDataEvent;
                // Called while the flag is still true so the unregister command is sent, then the
                // flag is cleared.
                EventRegistration(false);
                _registerForEvents = false;
                int status;
                _coreScanner.Close(0, out status);
            }
        }

        public ZebraDeviceList GetDeviceList()
        {
            return _devices;
        }

        public ScannerDefines.ScannerModes GetGlobalExitMode()
        {
            return _devices.GlobalExitMode;
        }

        /// <summary>
        /// Reports the same condition as IsCoreScannerInitialized.
        /// </summary>
        public bool ControllerStatus()
        {
            return (_coreScanner != null);
        }

        /// <summary>
        /// Runs the bundled driver installer with a hidden window and blocks until the installer
        /// process exits. The service is told when the install starts and, after the finally block,
        /// when it completes, so the completion message is sent even when starting the process
        /// threw.
        /// </summary>
        private void InstallZebraDrivers()
        {
            _logger.Debug("Initiating CoreScanner driver Install");
            _raptorService?.SendMessage(PipeCommands.InstallStarted, RaptorCommon.LaunchPackage.PackageTypes.DriverInstall.ToString());

            // Open Install process.
            string driverType = Environment.Is64BitOperatingSystem ? "64" : "32";
            // The folder follows the OS bitness. On a 64-bit system it resolves to the product
            // path plus WebServer, drivers and "CoreScanner_Driver_(64bit)".
            string driverFolder = Path.Combine(ConfigManager.GetProductFilePath(), "WebServer", "drivers", $"CoreScanner_Driver_({driverType}bit)");
            string executable = "CoreScanner_Driver.exe";
            // The response file is given as a relative path, so it resolves against the
            // WorkingDirectory set below. The folder and the arguments must stay in step.
            string arguments = "-s -f1\".\\setup.iss\"";
            AutoResetEvent installComplete = new AutoResetEvent(false);
            System.Diagnostics.Process installerProcess = new System.Diagnostics.Process();
            installerProcess.StartInfo.FileName = Path.Combine(driverFolder, executable);
            installerProcess.StartInfo.Arguments = arguments;
            installerProcess.StartInfo.WorkingDirectory = driverFolder;
            installerProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            installerProcess.EnableRaisingEvents = true;
            // Exited fires only because EnableRaisingEvents is true. Without that, the WaitOne
            // below would never return.
            installerProcess.Exited += (object o, EventArgs e) => { installComplete.Set(); };
            try
            {
                installerProcess.Start();
                // Waits with no timeout, so the constructor is held for as long as the installer
                // runs. If Start throws, the catch logs the error and the wait is skipped.
                installComplete.WaitOne();
            }
            catch (Exception e)
            {
                _logger.Error($"Exception running Core Scanner driver: {e.Message}");
            }
            finally
            {
                installerProcess.Dispose();
                installComplete.Dispose();
            }
            _logger.Debug("CoreScanner driver Install finished");
            _raptorService?.SendMessage(PipeCommands.InstallComplete, RaptorCommon.LaunchPackage.PackageTypes.DriverInstall.ToString());
        }

        /// <summary>
        /// Only UpdateInstall packages produce a UI message. Any failure to send is logged and not
        /// rethrown.
        /// </summary>
        private void OnInstallerStarted(object sender, ScannerInstallEventArgs e)
        {
            _logger.Debug($"Installer started event fired: {e.message}");
            if (e.message == RaptorCommon.LaunchPackage.PackageTypes.UpdateInstall.ToString())
            {
                try
                {
                    WebsocketEventData frameworkEvent = new WebsocketEventData("UpdateWebLinkPCEvent", "", $"Executing File");
                    _server.WebSocket.SendAll(frameworkEvent);
                }
                catch (Exception exc)
                {
                    _logger.Error($"There was a problem sending installer start details to the UI {exc.Message}");
                }
            }
        }

        /// <summary>
        /// Picks the UI text from the message. UpdateInstall gives "Install Complete", the exact
        /// cancellation text gives "Declined Installation", and any other message text gives
        /// "Installation Error".
        /// </summary>
        private void OnInstallerCompleted(object sender, ScannerInstallEventArgs e)
        {
            _logger.Debug($"Installer completed event fired: {e.message}");
            try
            {
                WebsocketEventData frameworkEvent = new WebsocketEventData("UpdateWebLinkPCEvent", "", $"Install Complete");
                if (e.message == RaptorCommon.LaunchPackage.PackageTypes.UpdateInstall.ToString())
                {
                    _server.WebSocket.SendAll(frameworkEvent);
                }
                else if (e.message == "The operation was canceled by the user")
                {
                    frameworkEvent = new WebsocketEventData("UpdateWebLinkPCEvent", "", $"Declined Installation");
                    _server.WebSocket.SendAll(frameworkEvent);
                }
                else
                {
                    frameworkEvent = new WebsocketEventData("UpdateWebLinkPCEvent", "", $"Installation Error");
                    _server.WebSocket.SendAll(frameworkEvent);
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"There was a problem sending installer complete details to the UI {exc.Message}");
            }
        }

        /// <summary>
        /// Sends command 1000 with empty inArgs and returns the arg-string element of the reply.
        /// The status is not checked, so a failed call returns whatever GetInnerXml finds in the
        /// output.
        /// </summary>
        public string GetCoreScannerVersion()
        {
            string inXML = @"<inArgs></inArgs>";
            string outXML;
            int status;
            ExecCmd(1000, ref inXML, out outXML, out status, false);
            return XML.GetInnerXml(outXML, "arg-string");
        }

        /// <summary>
        /// Returns the fixed comma-separated event id list together with its count. The count must
        /// match the number of ids, because both are placed in the registration XML.
        /// </summary>
        private string GetRegUnregIDs(out int nEvents)
        {
            nEvents = 6;
            return "1,2,4,8,16,32";
        }

        /// <summary>
        /// Registers (command 1001) or unregisters (command 1002) the driver event ids. A failure
        /// is only logged, and the caller updates _registerForEvents either way.
        /// </summary>
        private void EventRegistration(bool register)
        {
            // A repeated request for the current state sends nothing.
            if (register == _registerForEvents)
                return;
            string outXML = "";
            string errMsg = "";
            int status;
            int commandID;
            if (register)
            {
                commandID = 1001;
                errMsg = "Error registering for events: ";
            }
            else
            {
                commandID = 1002;
                errMsg = "Error unregistering for events: ";
            }
            int nEvents = 0;
            string xmlEvents = GetRegUnregIDs(out nEvents);
            // Builds the first arg-int from the count and the second from the comma list, for
            // example "<arg-int>6</arg-int><arg-int>1,2,4,8,16,32</arg-int>".
            string inXML = $"<inArgs><cmdArgs><arg-int>{nEvents}</arg-int><arg-int>{xmlEvents}</arg-int></cmdArgs></inArgs>";
            ExecCmd(commandID, ref inXML, out outXML, out status, false);
            if (status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
            {
                _logger.Error(errMsg + ScannerDefines.LookupStatusCode(status));
            }
        }

        /// <summary>
        /// Claims a device with RSM_ATTR_DEVICE_CLAIM, addressed by the XML that GetScannerXML
        /// builds from its id. On success the device is stored in ScanDevice, and the raw driver
        /// status is returned.
        /// </summary>
        public int Connect(Scanner s)
        {
            string outXML = "";
            int status;
            int commandID = (int)ScannerDefines.ZebraCommands.RSM_ATTR_DEVICE_CLAIM;
            int nEvents = 0;
            string xmlEvents = GetRegUnregIDs(out nEvents); // Legacy support
            // Use XML to open single id                    
            string inXML = GetScannerXML(s.id);
            // Checked after the XML is built and before any command is sent. A second Connect,
            // even for a different device, returns OK without claiming it.
            if (Connected)
                return ScannerDefines.ScannerReturnCodes.STATUS_OK;
            // The device is marked connected only when the open command succeeds.
            ExecCmd(commandID, ref inXML, out outXML, out status, false);
            if (status == ScannerDefines.ScannerReturnCodes.STATUS_OK)
            {
                ScanDevice = s;
                Connected = true;
            }
            return status;
        }

        /// <summary>
        /// Releases the device with RSM_ATTR_DEVICE_RELEASE. ScanDevice and Connected are cleared
        /// whatever the release status is, and that status is returned.
        /// </summary>
        public int Disconnect(Scanner s)
        {
            string outXML = "";
            int status;
            int nEvents = 0;
            string xmlEvents = GetRegUnregIDs(out nEvents);
            string inXML = GetScannerXML(s.id);

            // Close device
            int commandID = (int)ScannerDefines.ZebraCommands.RSM_ATTR_DEVICE_RELEASE;
            // With nothing connected, no release is sent and OK is returned.
            if (!Connected)
                return ScannerDefines.ScannerReturnCodes.STATUS_OK;
            ExecCmd(commandID, ref inXML, out outXML, out status, false);
            ScanDevice = null;
            Connected = false;
            return status;
        }

        /// <summary>
        /// Works in two passes. The loop decides per device what to do, updating caches and
        /// attributes right away and queuing SetMode or REBOOT calls as lambdas, and the final loop
        /// runs the queued calls. All devices are therefore examined before any mode switch or
        /// reboot is sent.
        /// </summary>
        public void ForceSNAPI(bool enable)
        {
            // For all fixed scanners, first switch mode, then reboot.
            // Cradles mode switch on the children
            List<Action> deferred_actions = new List<Action>();
            foreach (Scanner dev in _devices)
            {
                // Devices of this model type are left out of both enabling and disabling.
                if (dev.ModelType == ScannerModels.DS3678)
                {
                    //DS3678 Mode/Reboot gives us errors.
                    continue;
                }
                if (enable)
                {
                    _logger.Info("Creating lambda to force SNAPI on for scanner id " + dev.id);
                    ScannerDefines.ScannerModes dev_mode;
                    // Only device types that GetMode maps to a mode are switched. That mode is
                    // cached by id so it can be restored later.
                    if (ScannerDefines.GetMode(dev.type, out dev_mode))
                    {
                        _dataCache.AddModeToCache(dev.id, dev_mode.ToString());
                        // When the global exit mode is KeyboardWedge, the device's own mode is
                        // stored as its exit mode. The disabling branch below reads it back from
                        // there.
                        if (GetGlobalExitMode() == ScannerDefines.ScannerModes.KeyboardWedge)
                            dev.SetExitMode(dev_mode);
                        // The lambda captures the numeric id rather than the Scanner, and the
                        // switch to SNAPI is permanent.
                        UInt32 dev_id = dev.id;
                        deferred_actions.Add(() => this.SetMode(dev_id, ScannerDefines.ScannerModes.SNAPI, true));
                    }
                }
                else
                {
                    // A KeyboardWedge exit mode is replaced by the global exit mode. Devices whose
                    // resulting mode is KeyboardWedge or SNAPI get no restore actions.
                    ScannerDefines.ScannerModes original_mode = dev.GetExitMode();
                    if (original_mode == ScannerDefines.ScannerModes.KeyboardWedge)
                        original_mode = _devices.GlobalExitMode;
                    if (original_mode != ScannerDefines.ScannerModes.KeyboardWedge && original_mode != ScannerDefines.ScannerModes.SNAPI)
                    {
                        // clear attribute 201 (mscan) on primary cradle reader, even if scanner is not in a cradle.
                        SetAttribute(_devices.GetChildScanner(dev.serialnumber).serialnumber, 201, 0, false);
                        // For a cradle, each child gets a queued REBOOT before the cradle's own
                        // SetMode is queued, so the reboots run first.
                        if (dev.IsCradle())
                        {
                            // If this is a cradle, trigger a reboot on the children
                            foreach (Scanner child_dev in dev.scanners)
                            {
                                _logger.Debug("Creating reboot lambda for child scanner " + child_dev.id.ToString());
                                UInt32 child_id = child_dev.id;
                                deferred_actions.Add(() =>
                                {
                                    BasicCommand(child_id, ScannerDefines.ZebraCommands.REBOOT);
                                });
                            }
                        }
                        _logger.Info("Creating SetMode lambda for id " + dev.id + " back to " + original_mode);
                        UInt32 dev_id = dev.id;
                        deferred_actions.Add(() => this.SetMode(dev_id, original_mode, true));
                    }
                }
            }
            // Runs the queued actions in the order they were added. Return values are discarded.
            foreach (Action action in deferred_actions)
                action();
        } 

        #region events
        /// <summary>
        /// Adds the handler to any existing multicast delegate for the id, or starts a new entry.
        /// </summary>
        private void RegisterForAttributeChange(int attribute_id, AttributeChangedEventHandler handler)
        {
            if (attribute_changed_events.ContainsKey(attribute_id))
                attribute_changed_events[attribute_id] += handler;
            else
                attribute_changed_events[attribute_id] = handler;
            return;
        }

        /// <summary>
        /// Leaves the key in place even when the last handler is removed. SetAttribute invokes with
        /// ?. so an entry that has become null is harmless.
        /// </summary>
        private void UnRegisterForAttributeChange(int attribute_id, AttributeChangedEventHandler handler)
        {
            if (attribute_changed_events.ContainsKey(attribute_id))
                attribute_changed_events[attribute_id] -= handler;
            return;
        }

        /// <summary>
        /// Same scheme as RegisterForAttributeChange, for the table invoked before writes.
        /// </summary>
        private void RegisterForAttributeChanging(int attribute_id, AttributeChangedEventHandler handler)
        {
            if (attribute_changing_events.ContainsKey(attribute_id))
                attribute_changing_events[attribute_id] += handler;
            else
                attribute_changing_events[attribute_id] = handler;
            return;
        }

        private void UnRegisterForAttributeChanging(int attribute_id, AttributeChangedEventHandler handler)
        {
            if (attribute_changing_events.ContainsKey(attribute_id))
                attribute_changing_events[attribute_id] -= handler;
            return;
        }
        #endregion

        #region Command Processing
        /// <summary>
        /// Expects exactly three fields: the second is a command id and the third a scanner id.
        /// Unlike BasicCommand, the command id is not checked against basic_scanner_commands.
        /// </summary>
        public string ZCommand(string[] command)
        {
            // Scanner XML set scanner exit mode
            if (command.Length != 3)
                return "Incorrect usage.";
            int commandID;
            uint id;
            // When either number fails to parse, nothing is sent and the empty success string is
            // returned.
            if (Int32.TryParse(command[1], out commandID) && UInt32.TryParse(command[2], out id))
            {
                string inXml = GetScannerXML(id);
                string outXML;
                int status;
                ExecCmd(commandID, ref inXml, out outXML, out status, false);
                if (status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
                    return ScannerDefines.LookupStatusCode(status);
            }
            // An empty string means success, or input that did not parse.
            return "";
        }

        /// <summary>
        /// Resolves the serial number through the device list indexer to the driver's scanner id.
        /// </summary>
        public bool BasicCommand(string reader_sn, ScannerDefines.ZebraCommands cmd)
        {
            return BasicCommand(_devices[reader_sn].device_state.scanner_id, cmd);
        }
        /// <summary>
        /// Returns true only when a whitelisted command is sent and the driver returns STATUS_OK.
        /// Commands not in the list, and any exception, give false.
        /// </summary>
        public bool BasicCommand(UInt32 scanner_id, ScannerDefines.ZebraCommands cmd)
        {
            _logger.Info("Command: " + Enum.GetName(typeof(ScannerDefines.ZebraCommands), cmd) + "  id: " + scanner_id.ToString());
            // Scanner XML command
            try
            {
                // patch for DS3678
                if (cmd == ScannerDefines.ZebraCommands.SCANNER_ATTR_MSCAN)
                {
                    // For SCANNER_ATTR_MSCAN, attribute 6001 is first written as 1 without
                    // persisting. That write goes through SetAttribute, so it also triggers
                    // OnDefaultScannerCommandBefore and OnCallMscanFunctionRequired registered in
                    // the constructor.
                    int scanner_attr = 6001;
                    int scanner_attr_value = 1; // mscan
                    Scanner scanner = null;
                    if (_devices.ScannerExists(scanner_id, out scanner))
                    {
                        scanner.device_state.host_mode_switch = ScannerDefines.ScannerModes.MultiScan;
                        string base_sn = _devices.GetBaseStationSN(scanner.serialnumber);
                        SetAttribute(scanner.serialnumber, scanner_attr, scanner_attr_value, false);
                        // A differing base-station serial means the scanner sits behind a base, so
                        // the base is marked MultiScan and gets the same 6001 write.
                        if (base_sn != scanner.serialnumber)
                        {
                            Scanner base_scanner = null;
                            if (_devices.ScannerExists(base_sn, out base_scanner))
                            {
                                base_scanner.device_state.host_mode_switch = ScannerDefines.ScannerModes.MultiScan;
                            }
                            SetAttribute(base_sn, scanner_attr, scanner_attr_value, false);
                        }
                    }
                }
                // After any MSCAN attribute writes, the command itself is sent as long as it is in
                // the whitelist.
                if (Array.IndexOf(basic_scanner_commands, cmd) >= 0)
                {
                    string inXml = GetScannerXML(scanner_id);
                    string outXML;
                    int status;
                    ExecCmd((int)cmd, ref inXml, out outXML, out status, false);
                    _logger.Info("Command Status: " + ScannerDefines.LookupStatusCode(status));
                    return (status == ScannerDefines.ScannerReturnCodes.STATUS_OK);
                }

            }
            catch (Exception e)
            {
                _logger.Error("Exception issuing Basic Command: " + e.Message);
            }
            return false;
        }
        /// <summary>
        /// The first field is an attribute title or numeric id. A second field of "?" returns the
        /// attribute's description; otherwise the second field is a scanner id, and a third field
        /// is a value to store (persist defaults to true) while its absence means a query.
        /// </summary>
        public string ProcessAttribute(string[] input)
        {
            if (input.Length < 2)
                return "no parameters specified for attribute";
            int attr_index = GetAttributeIndex(input[0]);
            if (attr_index == -1)
                return "attribute not found.";
            ZebraAttribute attribute = _server.zebraAttributes[attr_index];
            // The description is returned before the scanner id is parsed, so "?" needs no device.
            if (input[1] == "?") //return description of attribute
                return attribute.ToString();
            // The second field is the scanner id
            UInt32 scanner_id;
            if (UInt32.TryParse(input[1], out scanner_id))
            {
                // More than three fields is treated as a query, the same as two.
                if (input.Length == 3)
                {
                    attribute.Source = input[2];
                    return SetAttribute(new ZebraAttribute[] { attribute }, scanner_id);
                }
                else
                {
                    return QueryAttribute(attribute, scanner_id);
                }
            }
            return "Error.";
        }

        /// <summary>
        /// Matches digits-only text against attribute IDs and other text against titles, comparing
        /// with the lowercased list entries. Used by HandleMessageReceived to route a message to
        /// ProcessAttribute.
        /// </summary>
        bool IsAttribute(string text)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9]+$")) // Is ID
            {
                return _server.zebraAttributes.FindIndex(e => e.ID.ToLower() == text) != -1;
            }
            else
            {
                return _server.zebraAttributes.FindIndex(e => e.Title.ToLower() == text) != -1;
            }
        }

        /// <summary>
        /// Enum.Parse also accepts a numeric string, so a number that equals the value of a
        /// whitelisted command passes as well. Any text that does not parse returns false.
        /// </summary>
        public bool IsBasicScannerCommand(string text)
        {
            try
            {
                ScannerDefines.ZebraCommands cmd = (ScannerDefines.ZebraCommands)Enum.Parse(typeof(ScannerDefines.ZebraCommands), text.ToUpper());
                return Array.IndexOf(basic_scanner_commands, cmd) >= 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns the list index of the attribute, or -1 when it is not found. Digits-only input
        /// is compared with IDs and other input with titles, both sides lowercased.
        /// </summary>
        int GetAttributeIndex(string attr)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(attr, "^[0-9]+$")) // Is ID
                return _server.zebraAttributes.FindIndex(e => e.ID.ToLower() == attr.ToLower());
            else
                return _server.zebraAttributes.FindIndex(e => e.Title.ToLower() == attr.ToLower());
        }

        /// <summary>
        /// Digits-only input is returned as a number without checking that the attribute is known.
        /// For a title that does not match, Find returns null and reading its ID throws, which the
        /// catch turns into -1.
        /// </summary>
        int GetAttributeID(string attr)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(attr, "^[0-9]+$")) // Is ID
                return Int32.Parse(attr);
            else
            {
                try
                {
                    return Int32.Parse(_server.zebraAttributes.Find(e => e.Title.ToLower() == attr.ToLower()).ID);
                }
                catch (Exception ex)
                {
                    _logger.Error("GetAttributeID Exception: " + ex.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Concatenates one attribute element per entry and wraps them in the inArgs and
        /// attrib_list elements with the scanner id.
        /// </summary>
        string AttrSetXML(UInt32 id, ZebraAttribute[] attribs)
        {
            string attr_xml = "";
            foreach (ZebraAttribute entry in attribs)
            {
                // The value is escaped with SecurityElement.Escape, so characters such as < and &
                // become XML entities and cannot break the document.
                attr_xml += string.Format("<attribute><id>{0}</id><datatype>{1}</datatype><value>{2}</value></attribute>", entry.ID, entry.ZType, System.Security.SecurityElement.Escape(entry.Source));
            }
            return string.Format("<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list>{1}</attrib_list></arg-xml></cmdArgs></inArgs>", id, attr_xml);
        }
        #endregion

        #region Public Access

        #region ADF
        /// <summary>
        /// Reads the file and stores its bytes as a hex text value in the attribute titled "ADF
        /// Rules", persisted. If the file cannot be read, the error is logged and nothing is sent.
        /// </summary>
        public void SetADF(string reader_sn, string filepath)
        {
            byte[] fileContent;
            char[] hexOutput;
            //Read the file
            try
            {
                fileContent = System.IO.File.ReadAllBytes(filepath);
            }
            catch (Exception e)
            {
                _logger.Error("Exception reading ADF file.", e);
                return;
            }
            // Each byte takes 5 characters, "0X" plus two hex digits and a space, so 3 bytes
            // produce "0XAB 0XCD 0XEF " (15 characters). An empty file gives an empty value.
            hexOutput = new char[fileContent.Length * 5];
            if ( fileContent.Length > 0)
            {
                for (int i = 0; i < fileContent.Length; ++i)
                {
                    hexOutput[i * 5] = '0';
                    hexOutput[i * 5 + 1] = 'X';
                    // For byte 0xAB, the high nibble is 10, and 10 + 0x37 = 0x41 gives 'A'. The
                    // low nibble is 11, giving 'B', so this byte becomes "0XAB ".
                    byte val = (byte)(fileContent[i] >> 4);      // set first byte, value is 0-15.
                    hexOutput[i * 5 + 2]     = (char)(val > 9 ? val + 0x37 : val + 0x30); //if it's 0-9, ascii '0'-'9',
                                                                                          //if it's 10-15, it's 'A'-'F'
                    val = (byte)(fileContent[i] & 0xF); // second byte, value is 0-15
                    hexOutput[i * 5 + 3]     = (char)(val > 9 ? val + 0x37 : val + 0x30); //if it's 0-9, ascii '0'-'9',
                                                                                          //if it's 10-15, it's 'A'-'F'
                    hexOutput[i * 5 + 4]     = ' ';
                }
            }
            // The trailing space of the last byte stays in the value, and an empty file sends an
            // empty string.
            SetAttribute(reader_sn, "ADF Rules", new string(hexOutput), true);
        }
        #endregion

        /// <summary>
        /// Sends SCANNER_ATTR_PARAM with a string parameter built from the numeric mode value and
        /// returns the raw driver status. The second arg-bool carries the permanent flag.
        /// </summary>
        public int SetMode(UInt32 reader_id, ScannerDefines.ScannerModes mode, bool permanent = false)
        {
            ScannerDefines.ZebraCommands commandId = ScannerDefines.ZebraCommands.SCANNER_ATTR_PARAM;
            
            // For every mode except MultiScanImaging and SNAPI, attribute 201 on the child scanner
            // is written as 0 and persisted before the mode command is sent. Nothing is written
            // when no child scanner is found.
            if (mode != ScannerDefines.ScannerModes.MultiScanImaging && mode != ScannerDefines.ScannerModes.SNAPI)
            {
                Scanner child_scan = _devices.GetChildScanner(reader_id);
                if (child_scan != null)
                {
                    List<ZebraAttributeValuePair> stuff = new List<ZebraAttributeValuePair>();
                    stuff.Add(new ZebraAttributeValuePair { ID = "201", Value = "0" });
                    SetAttributes(child_scan.serialnumber, stuff, true);
                }
            }

            _logger.Debug("Setting Mode: " + mode.ToString() + ", id: " + reader_id.ToString());
            // The mode enum's integer value is appended, so a mode with value 3 gives
            // "XUA-45001-3".
            string param = "XUA-45001-" + (Int32)mode;
            string inArgsHeader = string.Format("<scannerID>{0}</scannerID>", reader_id);
            string cmdArgs = string.Format("<cmdArgs><arg-string>{0}</arg-string><arg-bool>TRUE</arg-bool><arg-bool>{1}</arg-bool></cmdArgs>", param, permanent ? "TRUE" : "FALSE");
            string inargs = string.Format("<inArgs>{0}{1}</inArgs>", inArgsHeader, cmdArgs);

            string outXML;
            int status;
            ExecCmd((int)commandId, ref inargs, out outXML, out status, false);
            return status;
        }
        /// <summary>
        /// Maps a serial number to its base-station serial and uses that device's scanner id, so
        /// the mode is sent to the base rather than to a cradled child.
        /// </summary>
        int SetMode(string reader_sn, ScannerDefines.ScannerModes mode, bool permanent = false)
        {
            _logger.Info("Setting Mode: " + mode.ToString() + ", reader_sn: " + reader_sn.ToString());
            return SetMode(_devices[_devices.GetBaseStationSN(reader_sn)].device_state.scanner_id, mode, permanent);
        }
        /// <summary>
        /// Resolves the guid through the device list. An unknown guid returns the fixed code 108
        /// instead of a driver status.
        /// </summary>
        int SetMode(Guid reader_guid, ScannerDefines.ScannerModes mode, bool permanent = false)
        {
            _logger.Info("Setting Mode: " + mode.ToString() + ", guid: " + reader_guid.ToString());
            Scanner target = _devices[reader_guid];
            if (target != null)
                return SetMode(target.id, mode, permanent);
            return 108;
        }

        /// <summary>
        /// Lists the attributes a scanner reports with command 5000 and fills response.supported
        /// with those that are also in the known attribute list. Their current values are queried
        /// in batches, which fill response.current and set each known attribute's ZType. Progress
        /// is pushed to the UI after each batch, and the return value is the text of the listing
        /// status.
        /// </summary>
        public string GetSupportedAttributes(string reader_sn, out Reader response)
        {
            // Listed ids are still reported as supported but are never queried for values.
            int[] skipAttributes = { // those cause trouble
                135, 392, 834, 963, 976, 5008, 6002, 6000, 6001, 6003, 6004, 6005
            };
            response = new Reader(reader_sn);
            Scanner device;
            if (!_devices.ScannerExists(reader_sn, out device))
                return "Scanner not found";
            // An id below 1 is treated as an unknown scanner.
            UInt32 scanner_id = device.device_state.scanner_id;
            if (scanner_id < 1)
                return "Scanner not found.";
            string inXML = GetScannerXML(scanner_id);
            string outXML;
            int status;
            int commandId = 5000;
            // Sync execution, the calling thread of this procedure runs in a ThreadPool thread and is not constrained.

            ExecCmd(commandId, ref inXML, out outXML, out status, false);

            if (status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
            {
                return ScannerDefines.LookupStatusCode(status);
            }

            //Specify _doc for serialization so we can parse later
            XmlDocument doc = new XmlDocument();
            // Each attribute element's inner text is expected to be an attribute id.
            doc.LoadXml(outXML);
            XmlNodeList AttribIDs = doc.GetElementsByTagName("attribute");
            int num_checks = AttribIDs.Count;
            // Sets up about 25 batches. For 200 listed attributes the interval is 8, so a query is
            // sent after items 8, 16, …, 200; with fewer than 25 the interval is 1 and each item
            // gets its own query.
            int prog_interval = Math.Max(1, num_checks / 25);
            // An out parameter cannot be used inside a local function, so the Reader is reached
            // through this local copy instead.
            Reader result = response;
            // Runs synchronously on the calling thread. It is a local function only so it can
            // capture the variables above.
            void _attribute_query() 
            {
                List<int> attrib_list = new List<int>();
                int progress = 0;
                _logger.Debug(string.Format("Num elements: {0}, prog_interval: {1}", num_checks, prog_interval));
                //For every record parsed from the scanners reply, check to see if we know about it.
                foreach (XmlNode item in AttribIDs)
                {
                    progress++;
                    int attribVal;
                    if (int.TryParse(item.InnerText, out attribVal)) // avoid crash on DS3678
                    {
                        if (this._server.zebraAttributes.FindIndex(a => item.InnerText == a.ID) != -1) // Is a valid known attribute
                        {
                            //Attribute is valid, add it to a list so we can send one query for everything it supports
                            result.supported.Add(item.InnerText);
                            // IndexOf returns the lower bound minus one, which is -1 here, when
                            // the id is absent. Only ids outside the skip list are queued for a
                            // value query.
                            if (Array.IndexOf(skipAttributes, attribVal) == (skipAttributes.GetLowerBound(0) - 1))
                                attrib_list.Add(attribVal);
                        }
                    }
                    else
                    {
                        _logger.Debug("Error parsing InnerText = " + item.InnerText);
                    }
                    //Every prog_interval, ask for some attributes
                    if (progress % prog_interval == 0 || progress == num_checks)
                    {
                        // A batch is flushed every prog_interval items and at the last item, and
                        // the list is cleared afterwards. A batch can be empty when every item in
                        // it was skipped or unknown.
                        _logger.Debug("Partial query.  attrib_list size: " + attrib_list.Count.ToString());
                        List<QueryResponse> resp = QueryAttributes(attrib_list.ToArray(), scanner_id, true);
                        // Logs each queued id for which no response carries a matching setting.
                        foreach (int id in attrib_list.Where(al => resp.All(r => r.setting != al.ToString())))
                        {
                            _logger.Debug("Did not get query response for ID " + id.ToString());
                        }
                        foreach (QueryResponse entry in resp)
                        {
                            //If our request was successful, the entry will contain a value.                        
                            //Set the data type so we know how to set it later
                            int idx = _server.zebraAttributes.FindIndex(a => a.ID == entry.setting);
                            // The data type reported by the scanner is stored on the known
                            // attribute and later used as the datatype element by AttrSetXML.
                            _server.zebraAttributes[idx].ZType = entry.type;
                            result.current[entry.setting] = entry.value;
                        }
                        //Update UI with Progress.
                        WebsocketEventData updateEvent = new WebsocketEventData(reader_sn, "ProgressAttributes");
                        // Integer percent of items processed so far. With 200 items, item 8 gives
                        // 8 * 100 / 200 = 4.
                        updateEvent.value = ((progress * 100) / num_checks).ToString();
                        _server.WebSocket.SendAll(updateEvent);
                        attrib_list.Clear();
                    }
                }
            }
            _attribute_query();
            return ScannerDefines.LookupStatusCode(status);
        }

        /// <summary>
        /// Converts the attribute's string ID to a number and forwards it.
        /// </summary>
        private string QueryAttribute(ZebraAttribute attribute, UInt32 scanner_id, bool nolog = false)
        {
            return QueryAttribute(Int32.Parse(attribute.ID), scanner_id, nolog);
        }

        //Multiple Attributes in array
        public List<QueryResponse> QueryAttributes(string[] attributes, string reader_sn, bool nolog = false)
        {
            Scanner device;
            if (!_devices.ScannerExists(reader_sn, out device))
                return new List<QueryResponse>();
            // An entry that does not parse becomes 0, because TryParse writes 0 on failure;
            // ["235", "abc"] becomes [235, 0]. An unknown serial returns an empty list without
            // querying.
            int[] attrib_list = new int[attributes.Length];
            for (int i = 0; i < attributes.Length; ++i)
            {
                //If our request can't be parsed into a valid AttribId, send value 0
                Int32.TryParse(attributes[i], out attrib_list[i]);
            }
            return QueryAttributes(attrib_list, device.device_state.scanner_id, nolog);
        }

        /// <summary>
        /// Accepts an attribute title or numeric id and a serial number, and returns a plain error
        /// text when either lookup fails.
        /// </summary>
        public string QueryAttribute(string attribute, string reader_sn, bool nolog = false)
        {
            int attrib_id = GetAttributeID(attribute);
            if (attrib_id == -1)
                return "Attribute not found";
            Scanner device;
            if (!_devices.ScannerExists(reader_sn, out device))
                return "Scanner not found";
            return QueryAttribute(attrib_id, device.device_state.scanner_id, nolog);
        }

        /// <summary>
        /// Writes one attribute, addressed by title or id, to the device with this serial. For
        /// attributes with zFlag 1 on a device that has a parent, the parent is written first
        /// through a recursive call with the caller's persist choice. The returned text is only the
        /// device's own status.
        /// </summary>
        public string SetAttribute(string reader_sn, string attribute, string value, bool persist = true)
        {
            int attr_index = GetAttributeIndex(attribute);
            if (attr_index == -1)
                return "Attribute not found";
            Scanner device;
            if (!_devices.ScannerExists(reader_sn, out device))
                return "Scanner not found";
            ZebraAttribute modified = _server.zebraAttributes[attr_index];
            modified.Source = value;
            // The parent write's return value is discarded. The recursion ends at a device whose
            // parent_scanner_id is 0.
            if (modified.zFlag == 1 && device.device_state.parent_scanner_id != 0)
            {
                _logger.Debug(string.Format("Transmit id to both parent and child: {0} {1}", device.id, device.device_state.parent_image_id));
                Scanner parent;
                if (_devices.ScannerExists(device.device_state.parent_scanner_id, out parent))
                {
                    SetAttribute(parent.serialnumber, attribute, value, persist); // set normal, persist existing choice
                }
                
            }
            // Attributes of ZType "X" are always sent with the non-persistent set command, even
            // when persist was requested.
            persist = persist && (modified.ZType != "X");
            return SetAttribute(new ZebraAttribute[] { modified }, device.device_state.scanner_id, persist);
        }

        /// <summary>
        /// Converts both numbers to strings and uses the title-or-id overload, including its parent
        /// propagation.
        /// </summary>
        public string SetAttribute(string reader_sn, int attr_id, int value, bool persist = true)
        {
            return SetAttribute(reader_sn, attr_id.ToString(), value.ToString(), persist);
        }

        /// <summary>
        /// Looks the device up by numeric id. Unlike the serial-number overload, it does not copy
        /// zFlag attributes to a parent.
        /// </summary>
        private string SetAttribute(int scanner_id, int attr_id, string value, bool persist = true)
        {
            int attr_index = GetAttributeIndex(attr_id.ToString());
            if (attr_index == -1)
                return "Attribute not found";
            Scanner device;
            if (!_devices.ScannerExists((UInt32)scanner_id, out device))
                return "Scanner not found";
            ZebraAttribute modified = _server.zebraAttributes[attr_index];
            modified.Source = value;
            persist = persist && (modified.ZType != "X");
            return SetAttribute(new ZebraAttribute[] { modified }, device.device_state.scanner_id, persist);
        }

        // Scanner XML
        public string SetAttribute(ZebraAttribute[] attributes, UInt32 scanner_id, bool persist = true)
        {
            // 5005 is used when storing (persist) and 5004 when only setting; cmd_type holds the
            // matching log word.
            int commandId = persist ? 5005 : 5004;
            string cmd_type = persist ? "Store" : "Set";
            _logger.Debug(cmd_type + " Attributes " + string.Join(",", attributes.Select(attr => attr.ID)) +
                                        " to " + string.Join(",", attributes.Select(attr => attr.Source)) + " for scanner: " + scanner_id.ToString());
            string inXML = AttrSetXML(scanner_id, attributes);

            // Before-write handlers run once per attribute that has a table entry, with the
            // scanner id and the new value.
            foreach (ZebraAttribute entry in attributes)
            {
                int attr_id = Int32.Parse(entry.ID);
                if (attribute_changing_events.ContainsKey(attr_id))
                    attribute_changing_events[attr_id]?.Invoke(this, new AttributeChangedEventArgs(scanner_id, entry.Source));
            }
            string outXML;
            int status;

            // A status of 120 is retried up to three more times, so at most four attempts are
            // made: retry is 0, 1 and 2 on the passing checks and 3 on the failing one.
            int retry = 0;
            do
            {
                ExecCmd(commandId, ref inXML, out outXML, out status, false);
                if (status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
                {
                    _logger.Warn(cmd_type + " Attribute Unsuccessful: " + ScannerDefines.LookupStatusCode(status));
                }
            } while ((status == 120) && retry++ < 3);

           // After-write handlers run even when the last attempt failed, with the value that was
           // requested rather than one read back.
           foreach (ZebraAttribute entry in attributes)
            {
                int attr_id = Int32.Parse(entry.ID);
                if (attribute_changed_events.ContainsKey(attr_id))
                    attribute_changed_events[attr_id]?.Invoke(this, new AttributeChangedEventArgs(scanner_id, entry.Source));
            }
            return ScannerDefines.LookupStatusCode(status);
        }

        /// <summary>
        /// Writes several id and value pairs to one device and returns the status text of the final
        /// write only. With persist on, X-type entries are split off into a separate non-persistent
        /// call. zFlag entries are also sent to the parent, and entries whose id is not known are
        /// dropped.
        /// </summary>
        public string SetAttributes(string reader_sn, List<ZebraAttributeValuePair> input, bool persist = true)
        {
            Scanner device;
            if (!_devices.ScannerExists(reader_sn, out device))
                return "Scanner not found";
            // The filter returns false for every entry when persist is off, so that call sends all
            // known entries together.
            List<ZebraAttributeValuePair> set_only_attributes = input.FindAll((ZebraAttributeValuePair e) =>
            {
                if (!persist)
                    return false;
                ZebraAttribute match = _server.zebraAttributes.Find(n => n.ID == e.ID);
                if (match == null)
                    return false;
                return (match.ZType == "X");
            });
            // The array size is the input count minus the X-type count. Entries whose ID is
            // unknown are skipped, and the array is cut to the entries filled.
            ZebraAttribute[] attsToModify = new ZebraAttribute[input.Count - set_only_attributes.Count];

            List<ZebraAttributeValuePair> transmit_id = new List<ZebraAttributeValuePair>();

            // For three known entries with one X-type and persist on, the array has room for 2 and
            // ends with 2 filled. An unknown id leaves a slot empty, and the resize below trims
            // it.
            int idx = 0;
            foreach (ZebraAttributeValuePair entry in input)
            {
                ZebraAttribute attrib = _server.zebraAttributes.Find(e => e.ID == entry.ID);
                if (attrib != null)
                {
                    if (attrib.zFlag == 1)
                    {
                        _logger.Debug("Zflag == 1 on " + attrib.ID);
                        transmit_id.Add(entry); //Both parent and child must have matching image id
                    }
                    if (!persist || attrib.ZType != "X")
                    {
                        attsToModify[idx] = attrib;
                        attsToModify[idx++].Source = entry.Value;
                    }
                }
            }
            Array.Resize(ref attsToModify, idx);
            // Sent before the main write. The recursive call gets persist false, so its own filter
            // splits nothing off.
            if (set_only_attributes.Count > 0)
            {
                SetAttributes(reader_sn, set_only_attributes, false);
            }
            // The parent receives the zFlag entries, including any X-type ones, which its own
            // SetAttributes call splits off again.
            if (transmit_id.Count > 0 && device.device_state.parent_scanner_id != 0)
            {
                _logger.Debug(string.Format("Transmit id to both parent and child: {0} {1}", device.id, device.device_state.parent_image_id));
                Scanner parent;
                if (_devices.ScannerExists(device.device_state.parent_scanner_id, out parent))
                {
                    SetAttributes(parent.serialnumber, transmit_id, persist); // set normal, persist existing choice
                }
            }
            // The main write may send an empty list when every entry was X-type or unknown.
            return SetAttribute(attsToModify, device.device_state.scanner_id, persist);
        }

        /// <summary>
        /// Reads data format attribute 235 and the key settings, then fills only the amble slots
        /// that format enables. Any slot not filled keeps the default of a new Ambles, as does
        /// every slot when the query returns fewer than seven responses.
        /// </summary>
        private Ambles GetAmbles(Scanner scanner)
        {
            Ambles ambles = new Ambles();
            _logger.Info("Getting Ambles for " + scanner.serialnumber);
            // Queries by scanner.id, the device's own id, not the base-station id.
            List<QueryResponse> qresults = QueryAttributes(amble_attribs, scanner.id); //Load all 7 at once
            // gotta load this first
            if (qresults.Count != amble_attribs.Length)
            {
                _logger.Error("Failed to query all amble attributes. List count = " + qresults.Count.ToString());
                return ambles;
            }

            QueryResponse entry = qresults.Find(e => e.setting == 235.ToString()); // id = 235
            int data_format_id;

            // When the format value is not a number, all amble slots stay at their defaults.
            if (Int32.TryParse(entry.value, out data_format_id))
            {
                bool suffix1_present = false;
                bool suffix2_present = false;
                // Format 4 gives a prefix only, 5 a prefix and suffix 1, 6 a prefix and suffix 2,
                // and 7 all three. Format 1 gives suffix 1, 2 gives suffix 2, 3 gives both
                // suffixes, and 0 gives none.
                bool prefix_present = (data_format_id >= 4);
                suffix1_present = ((data_format_id % 2) == 1);
                suffix2_present = ((data_format_id == 2) || (data_format_id == 3) || (data_format_id >= 6));

                _logger.Info("Parsing Ambles for " + scanner.serialnumber);
                if (prefix_present)
                {
                    ambles.prefix = ParseAmble(105, 99,
                        qresults, scanner.id);
                }
                if (suffix1_present)
                {
                    ambles.suffix1 = ParseAmble(104, 98,
                        qresults, scanner.id);
                }
                if (suffix2_present)
                {
                    ambles.suffix2 = ParseAmble(106, 100,
                        qresults, scanner.id);
                }
            }
            return ambles;
        }

        /// <summary>
        /// Combines one key's category and code into a single number, category * 1000 + code.
        /// </summary>
        private int ParseAmble(int key_code, int key_category, List<QueryResponse> ambles, UInt32 scanner_id)
        {
            string keyCode = ambles.Find(e => e.setting == key_code.ToString()).value;
            string keyCategory = ambles.Find(e => e.setting == key_category.ToString()).value;
            try
            {
                // Both values are read as hex, and Convert accepts a leading "0x". Category "0x01"
                // and code "0x0d" give 1 * 1000 + 13 = 1013. Any conversion failure returns 0.
                return Convert.ToInt32(keyCategory, 16) * 1000 + Convert.ToInt32(keyCode, 16);
            }
            catch
            {
                return 0;
            }
            
        }

        /// <summary>
        /// Builds one list of attribute writes, an optional data format followed by a category and
        /// code pair for each amble, and sends it in one persisted SetAttributes call. An invalid
        /// amble type or a failed key conversion returns early, before anything is written.
        /// </summary>
        public string SetAmbles(string reader_sn, List<AmblePair> ambles, int data_format)
        {
            // Holds the call while the device list reports a capture in progress for this serial.
            _devices.SnapshotModeWait(reader_sn); // If a capture is in progress, wait.
            List<ZebraAttributeValuePair> stuff = new List<ZebraAttributeValuePair>();
            string df_converted = data_format.ToString();
            // The data format is written only when it is one of attribute 235's enumerated values.
            // Otherwise it is left out and the ambles are still written.
            if (_server.zebraAttributes.Find(e => e.ID == 235.ToString()).En.Exists(
                                                                                e => e.Value == df_converted))
            {
                _logger.Info("Setting Data format for sn:" + reader_sn + " format = " + df_converted);
                stuff.Add(new ZebraAttributeValuePair { ID = 235.ToString(), Value = df_converted });
            }
            else
            {
                _logger.Warn("DataFormat invalid,  Param will not be updated. value = " + df_converted);
            }
            foreach (AmblePair item in ambles)
            {
                _logger.Info("Setting Amble for sn:" + reader_sn + " " + item.amble.ToString() + " " + item.keyid.ToString());
                // A key id missing from the key code list means "None", and both attributes are
                // then written as zero.
                KeyCode keyInfo = _server.keyCodes.Find(e => e.ID == item.keyid.ToString());
                int categoryParam;
                int valueParam;
                // These are the same category and code attribute pairs that GetAmbles reads back
                // through ParseAmble.
                switch (item.amble)
                {
                    case AmbleTypes.Prefix:
                        categoryParam = 99;
                        valueParam = 105;
                        break;
                    case AmbleTypes.Suffix1:
                        categoryParam = 98;
                        valueParam = 104;
                        break;
                    case AmbleTypes.Suffix2:
                        categoryParam = 100;
                        valueParam = 106;
                        break;
                    default:
                        _logger.Error("Unexpected amble specified:" + item.amble.ToString());
                        categoryParam = -1;
                        valueParam = -1;
                        break;
                }
                // An unexpected amble type aborts the whole call, including entries already
                // gathered.
                if (categoryParam == -1 || valueParam == -1)
                    return "Invalid Keycodes specified";
                try
                {
                    string key_category;
                    string key_value;
                    if (keyInfo == null) // denotes key "None." default this to zero'd attributes
                    {
                        key_category = "0x00";
                        key_value = "0x00";
                    }
                    else
                    {
                        _logger.Debug("KeyCategory = " + keyInfo.KeyCategory + ": KeyValue = " + keyInfo.KeyValue);
                        // Decimal key data becomes two-digit lowercase hex: 13 becomes "0x0d" and
                        // 200 becomes "0xc8". PadLeft only pads, so 256 becomes "0x100".
                        key_category = "0x" + Int32.Parse(keyInfo.KeyCategory).ToString("x").PadLeft(2, '0');
                        key_value = "0x" + Int32.Parse(keyInfo.KeyValue).ToString("x").PadLeft(2, '0');
                    }
                    stuff.Add(new ZebraAttributeValuePair { ID = categoryParam.ToString(), Value = key_category });
                    stuff.Add(new ZebraAttributeValuePair { ID = valueParam.ToString(), Value = key_value });
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception setting Ambles", ex);
                    return ex.Message;
                }
            }
            // Sent persisted, through the same X-type split and parent propagation as any
            // SetAttributes call.
            return SetAttributes(reader_sn, stuff);
        }

        /// <summary>
        /// Requests an image by putting the child scanner into snapshot mode and writing capture
        /// attribute 6003 without persisting. The return value only says whether that write
        /// succeeded, not whether an image arrived.
        /// </summary>
        public bool GetScannerImage(string reader_sn, ImageCaptureType image_type = ImageCaptureType.DecodeImage, int frame_number = 0, bool wait=true)
        {
            Scanner scanner;
            if (!_devices.ScannerExists(reader_sn, out scanner))
            {
                _logger.Info("Reader not found.  SN: " + reader_sn + "  Aborting ImageCapture.");
                return false;
            }
            int image_mode_attrib = 6003;
            ScannerDefines.CaptureParameters image_param = ScannerDefines.CaptureParameters.JPEG;
            // Decode maps to JPEG and no-decode to RAW_BW. A specified frame maps to BMP for frame
            // 0, and otherwise to the parameter 100 + frame, so frame 3 gives 103.
            switch (image_type)
            {
                case ImageCaptureType.DecodeImage:
                    image_param = ScannerDefines.CaptureParameters.JPEG;
                    break;
                case ImageCaptureType.NoDecodeImage:
                    image_param = ScannerDefines.CaptureParameters.RAW_BW;
                    break;
                case ImageCaptureType.SpecifiedFrame:
                    if (frame_number == 0)
                        image_param = ScannerDefines.CaptureParameters.BMP;
                    else
                        image_param = (ScannerDefines.CaptureParameters)(100 + frame_number);
                    break;
            }
            _logger.Info(string.Format("Image Capture Request info: sn {0} Capturetype {1} Frame number {2}({3})", reader_sn, image_type, frame_number, image_param));
            // Snapshot mode and the attribute write both target the child serial, while the wait
            // below uses the device found for reader_sn.
            _devices.SetSnapshotMode(_devices.GetChildSN(reader_sn));
            string result = SetAttribute(_devices.GetChildSN(reader_sn), image_mode_attrib, (int)image_param, false);
            // Used by HandleBarcodeEvent to start a capture without blocking event handling.
            if (!wait)
            {
                return (ScannerDefines.LookupStatusCode(ScannerDefines.ScannerReturnCodes.STATUS_OK) == result) ;
            }
            // Blocks for up to 60 seconds until HandleImageEvent sets image_wait. A timeout is not
            // reported, and the method still returns true.
            if (result == ScannerDefines.LookupStatusCode(ScannerDefines.ScannerReturnCodes.STATUS_OK))
                scanner.device_state.image_wait.WaitOne(60000);
            return (ScannerDefines.LookupStatusCode(ScannerDefines.ScannerReturnCodes.STATUS_OK) == result);
        }

        /// <summary>
        /// Capture settings are stored on the base-station entry, and attributes 94 and 201 are
        /// written to the child serial. If the base station is unknown, nothing changes.
        /// </summary>
        public void SetCaptureMode(string reader_sn, bool EnableAutoImageCapture, bool EnableNoRead, bool ClearImages)
        {
            string base_sn = _devices.GetBaseStationSN(reader_sn);
            string child_sn = _devices.GetChildSN(reader_sn);
            Scanner base_scanner;
            if (!_devices.ScannerExists(base_sn, out base_scanner))
            {
                _logger.Info("Scanner not found: sn: " + reader_sn + ", base sn: " + base_sn);
                return;
            }
            // Whether auto capture is changing is decided before the stored flag is overwritten,
            // and it controls when attribute 94 is cached.
            bool changedSetting = (base_scanner.device_state.auto_image_capture != EnableAutoImageCapture);
            _logger.Info("Setting Capture mode for " + reader_sn + " via base " + base_sn);
            base_scanner.device_state.auto_image_capture = EnableAutoImageCapture;
            base_scanner.device_state.clear_image_after_capture = ClearImages;
            string NoReadValue = "False";
            // When NoRead is enabled together with a change in auto capture, the child's current
            // value of attribute 94 is cached first. Disabling NoRead writes that cached text back
            // rather than "False".
            if (EnableNoRead)
            {
                NoReadValue = "True";
                if (changedSetting)
                    base_scanner.device_state.cached_no_read_state = QueryAttribute(94.ToString(), child_sn, true);
            }
            else
            {
                // If nothing was cached yet, this writes whatever the device state holds, which
                // may be null or empty.
                NoReadValue = base_scanner.device_state.cached_no_read_state;
            }
            List<ZebraAttributeValuePair> stuff = new List<ZebraAttributeValuePair>();
            stuff.Add(new ZebraAttributeValuePair { ID = 94.ToString(), Value = NoReadValue });
            string stat = SetAttributes(child_sn, stuff, false);
            _logger.Debug("Status setting NoRead: " + stat);

            stuff = new List<ZebraAttributeValuePair>();
            // Attribute 201 is written as "16" without persisting when auto capture is on, and as
            // "0" and persisted when it is turned off.
            string imageValue = EnableAutoImageCapture ? "16" : "0";
            stuff.Add(new ZebraAttributeValuePair { ID = 201.ToString(), Value = imageValue });
            stat = SetAttributes(child_sn, stuff, !EnableAutoImageCapture);
            _logger.Debug("Status setting Bounding Box: " + stat);
        }

        /// <summary>
        /// A capture parameter of 0 from GetCaptureParam means the text was not recognised, and
        /// false is returned without writing.
        /// </summary>
        public bool SetCaptureParameter(string reader_sn, string value)
        {
            string base_sn = _devices.GetBaseStationSN(reader_sn);
            int capturePrm = ScannerDefines.GetCaptureParam(value);
            if (capturePrm == 0)
                return false;
            // Attribute 6003 is written persisted on the base-station serial. The write status is
            // ignored, so a recognised value always returns true.
            SetAttribute(base_sn, 6003, capturePrm);
            return true;
        }

        /// <summary>
        /// Queries attribute 5008 and rebuilds the device's image_frames list from the reply,
        /// keeping every nonzero entry.
        /// </summary>
        void ParseImageList(string reader_sn)//And available Trigger Image Capture
        {
            _logger.Info("Generating Image List for " + reader_sn);
            string result = QueryAttribute(5008, _devices[reader_sn].device_state.scanner_id);
            _logger.Info(result);
            // After "0x" is removed, the reply is split on single spaces, so "0x01 0x00 0x05"
            // gives the tokens "01", "00" and "05".
            string[] resArray = result.Replace("0x", "").Split(' ');
            // Split always yields at least one element, so the frame list is always replaced.
            if (resArray.Length > 0)
            {
                _devices[reader_sn].device_state.image_frames = new List<int>();
                foreach (string num in resArray)
                {
                    // Each token is read as a hex byte, and zeros are dropped. The example reply
                    // gives [1, 5].
                    int val = Convert.ToByte(num, 16);
                    if (val > 0)
                        _devices[reader_sn].device_state.image_frames.Add(val);
                }
            }
        }
        /// <summary>
        /// Returns the frame numbers as a JSON array, or "{}" for an unknown serial.
        /// </summary>
        public string GetImageList(string reader_sn)
        {
            Scanner target;
            if (_devices.ScannerExists(reader_sn, out target))
            {
                ParseImageList(reader_sn);
                return JsonConvert.SerializeObject(target.device_state.image_frames);
            }
            return "{}";
        }


        #region Firmware Update
        // Takes the serial numbers of the readers to update and the firmware file.
        
        public List<UpdateReadersStatus> UpdateFirmware(string[] readers, string filename)
        {
            return _firmware_updater.UpdateFirmware(readers, filename);
        }

        //Called while Firmware update process is picking up, especially when bulk firmware update is in progress.
        public string AbortUpdateFirmware(string reader_sn)
        {
            // Delegates to the firmware updater obtained from the device list.
            return _firmware_updater.AbortUpdateFirmware(reader_sn);
        }
        #endregion Firmware Update

        /// <summary>
        /// Routes a split text message. A whitelisted command name with exactly one scanner id runs
        /// through BasicCommand; otherwise an attribute title or id goes to ProcessAttribute.
        /// Anything else, and any successful command, returns an empty string.
        /// </summary>
        public string HandleMessageReceived(string[] fields, int port)
        {
            string retStr = "";
            // A command name with the wrong field count falls through to the attribute check.
            if (IsBasicScannerCommand(fields[0]) && fields.Length == 2)
            {
                UInt32 scanner_id;
                if (UInt32.TryParse(fields[1], out scanner_id))
                {
                    ScannerDefines.ZebraCommands cmd = (ScannerDefines.ZebraCommands)Enum.Parse(
                        typeof(ScannerDefines.ZebraCommands), fields[0].ToUpper());
                    if (!BasicCommand(scanner_id, cmd))
                        retStr = "Error.";
                }
            }
            else if (IsAttribute(fields[0]))
            {
                // ProcessAttribute itself checks that at least two fields are present.
                retStr = ProcessAttribute(fields);
            }
            return retStr;
        }

        /// <summary>
        /// Runs before attribute 6001 is written. It records the mode switch in the data cache and
        /// marks the scanner MultiScan, and OnPNPEvent compares that mark with the device type's
        /// mode when deciding whether to switch to SNAPI on reconnect.
        /// </summary>
        void OnDefaultScannerCommandBefore(object sender, AttributeChangedEventArgs e)
        {
            _dataCache.AddModeSwitchToCache(e.scanner_id);
            Scanner scanner;
            if (_devices.ScannerExists(e.scanner_id, out scanner))
            {
                scanner.device_state.host_mode_switch = ScannerDefines.ScannerModes.MultiScan;
            }
        }

        /// <summary>
        /// Runs after attribute 6001 is written and stores 6003 as "10" through the numeric-id
        /// overload, which does not copy to a parent.
        /// </summary>
        void OnCallMscanFunctionRequired(object sender, AttributeChangedEventArgs e)
        {
            _logger.Debug("OnCallMscanFunctionRequired.");
            SetAttribute((int)e.scanner_id, 6003, "10");
        }
        #endregion Public Access

        #region Event Handlers
        /// <summary>
        /// Handles document capture and signature capture packets. It sends a barcode event, taken
        /// from the packet or built from the capture type, then converts any image to PNG, caches
        /// both forms and sends an image event linked to that barcode event.
        /// </summary>
        private void OnBinaryDataEvent(short eventType, int size, short sDataFormat, ref object sfBinaryData, ref string pscanData)
        {
            string scanner_id;
            string scanner_model;
            string scanner_sn;
            scanner_sn = XML.GetSerialNumber(pscanData);
            XML.GetID(pscanData, out scanner_id);
            scanner_model = XML.GetModelNumber(pscanData);
            byte[] data = (byte[])sfBinaryData;
            // A packet whose byte count differs from the reported size is dropped without an
            // event.
            if (size != data.Length)
            {
                _logger.Debug("sfBinaryData length does not match size.");
                return;
            }
            string capType = "";
            // Only the two capture formats are handled. Any other format returns before anything
            // is cached or sent.
            switch (sDataFormat)
            {
                case ISO15434Defs.DocCap_ID: // 181, Document Capture
                    _logger.Info("OnBinaryDataEvent, DocCapture event");
                    capType = "Document Capture";
                    break;
                case ISO15434Defs.SigCap_ID: // 105, Signature Capture
                    _logger.Info("OnBinaryDataEvent, SigCapture event");
                    capType = "Signature Capture";
                    break;
                default:
                    _logger.Debug("sfBinaryData Unrecognized ID: " + sDataFormat);
                    return;
            }

            // Signature packets always yield one envelope from processSigCapContent. Document
            // packets yield one envelope per data envelope parsed, and none if the header check
            // fails.
            List<ISO15434formatEnvelope.ISO15434Envelope> imageEvents = ISO15434formatEnvelope.GetEnvelopes(data, sDataFormat);
            // Both Find calls can return null. A packet without a parsed image ends once its
            // barcode is sent.
            ISO15434formatEnvelope.ISO15434Envelope image = imageEvents.Find(n => n.fileType != "BarCode");
            ISO15434formatEnvelope.ISO15434Envelope barcodeEvent = imageEvents.Find(n => n.fileType == "BarCode");
            // With no barcode envelope in the packet, the text becomes "Document Capture" or, for
            // signatures, "Signature Capture Type " followed by the signature type byte.
            if (barcodeEvent == null)
            {
                barcodeEvent = new ISO15434formatEnvelope.ISO15434Envelope();
                if (sDataFormat == ISO15434Defs.SigCap_ID)
                {
                    capType += " Type " + image.sig_type.ToString();
                }
                barcodeEvent.data = System.Text.Encoding.UTF8.GetBytes(capType);
                barcodeEvent.fileType = ISO15434Defs.bc_filetype;
            }
            // The barcode event's URL points at the local event API, keyed by its own event id and
            // the configured server port.
            EventBarcodeData barcodeData = new EventBarcodeData(scanner_sn, "BarcodeEvent");
            barcodeData.url = string.Format("http://localhost:{1}/api/v1/event/{0}", barcodeData.event_ids.this_id, _configMgr.config.ServerPort);
            barcodeData.value = System.Text.Encoding.UTF8.GetString(barcodeEvent.data);

            // Cached before it is broadcast, so a client that follows the URL finds the event.
            _dataCache.AddEventToCache(barcodeData);
            _server.WebSocket.SendAll(barcodeData);
            if (image == null || image.data == null)
                return;

            WebsocketEventData imageData = new WebsocketEventData(scanner_sn, "ImageEvent");
            imageData.serialnumber= XML.GetSerialNumber(pscanData);
            // The original image bytes are cached under the image event's id, and the PNG is
            // cached under a separate id.
            _dataCache.AddImageToCache(imageData.event_ids.this_id, image.data);
            SsiImageTypes iType;
            // The extension used in the event value comes from this type; a file type text that
            // does not match maps to Unknown.
            switch (image.fileType)
            {
                case "BMP":
                    iType = SsiImageTypes.Bmp;
                    break;
                case "JPEG":
                    iType = SsiImageTypes.Jpeg;
                    break;
                case "TIF":
                    iType = SsiImageTypes.Tiff;
                    break;
                default:
                    iType = SsiImageTypes.Unknown;
                    break;
            }
            // Get image, convert to PNG, and cache.
            using (MemoryStream source = new MemoryStream(image.data))
            using (System.Drawing.Image imageIn = System.Drawing.Image.FromStream(source))
            using (MemoryStream ms = new MemoryStream())
            {
                // The image is decoded from its original format and re-encoded as PNG, and the PNG
                // bytes replace the local data buffer.
                imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                data = ms.ToArray();
            }
            // The URL names the PNG, and the value keeps the original id and file type so clients
            // can still fetch the source format.
            UInt32 png_id = WebsocketEventData.GetID();
            _dataCache.AddImageToCache(png_id, data);
            imageData.url = string.Format("http://localhost:{2}/api/v1/image/{0}.{1}", png_id, "png", _configMgr.config.ServerPort);
            // Keep type identifiable for transfer via socket
            imageData.value = string.Format("http://localhost:{2}/api/v1/image/{0}.{1}", imageData.event_ids.this_id, ScannerDefines.GetFileType((Int16)iType), _configMgr.config.ServerPort);
            // Links the image to the barcode event sent above and to the device's current parent
            // image id.
            imageData.event_ids.barcode_event_id = barcodeData.event_ids.this_id;
            imageData.event_ids.parent_id = _devices[scanner_sn].device_state.parent_image_id;
            _dataCache.AddEventToCache(imageData);
            _server.WebSocket.SendAll(imageData);
            _logger.Debug("OnBinaryDataEvent Debug: " + imageEvents.Count);
        }

        /// <summary>
        /// Turns a driver notification into text and broadcasts it. Unknown codes are forwarded as
        /// "Unknown Notification: " plus the number.
        /// </summary>
        private void OnScannerNotificationEvent(short notificationType, ref string pScannerData)
        {
            string scanner_id;
            string scanner_model;
            string scanner_sn;
            XML.GetID(pScannerData, out scanner_id);
            scanner_model = XML.GetModelNumber(pScannerData);
            scanner_sn = XML.GetSerialNumber(pScannerData);
            WebsocketEventData notificationData = new WebsocketEventData(scanner_sn, "ScannerNotificationEvent");
            switch (notificationType)
            {
                case 1:
                    notificationData.value = "Decode Mode";
                    // On code 1 (Decode Mode), the device list is told that the child scanner is
                    // back in decode mode.
                    _devices.SetDecodeMode(_devices.GetChildSN(scanner_sn));
                    break;
                case 2:
                    notificationData.value = "Snapshot Mode";
                    break;
                case 3:
                    notificationData.value = "Video Mode";
                    break;
                case 13:
                    notificationData.value = "Device Enabled";
                    break;
                case 9:
                    notificationData.value = "Parameter Changed";
                    // For code 9 (Parameter Changed), the event reports the child serial instead
                    // of the serial in the driver data.
                    notificationData.serialnumber = _devices.GetChildSN(scanner_sn);
                    break;
                case 14:
                    notificationData.value = "Device Disabled";
                    break;
                default:
                    notificationData.value = "Unknown Notification: " + notificationType;
                    break;
            }
            _logger.Info(string.Format("ScannerNotificationEvent, scanner id: {0}, type: {1}", scanner_id, notificationData.value));
            _dataCache.AddEventToCache(notificationData);
            _server.WebSocket.SendAll(notificationData);
        }
        /// <summary>
        /// Forwards the response opcode as the event value. The status argument is not included in
        /// the event.
        /// </summary>
        private void OnCommandResponseEvent(short status, ref string prspData)
        {
            string scannerSN = XML.GetSerialNumber(prspData);
            WebsocketEventData cmdResp = new WebsocketEventData(scannerSN, "CommandResponseEvent");
            string opcode = XML.GetOpCode(prspData);
            cmdResp.value = opcode;
            _logger.Info(string.Format("CommandResponseEvent, scanner sn: {0}, opCode{1}, status: ?", scannerSN, opcode));
            // Uses the overload that takes the event id explicitly, unlike the other handlers.
            _dataCache.AddEventToCache(cmdResp.event_ids.this_id, cmdResp);
            _server.WebSocket.SendAll(cmdResp);
        }

        /// <summary>
        /// Turns firmware download events into stage messages. A non-OK status is carried as text
        /// in the message, and the percentage is computed against a maximum stored at session
        /// start.
        /// </summary>
        private void OnScanRMDEvent(short eventType, ref string prmdData)
        {
            string scanner_id;
            string scanner_sn;
            XML.GetID(prmdData, out scanner_id);
            scanner_sn = XML.GetSerialNumber(prmdData);
            int firmware_update_status = XML.GetStatus(prmdData);
            WebsocketEventData firmwareEvent = new WebsocketEventData(scanner_sn, "ScanRMDEvent");
            // A failed status is forwarded as its text in the event's message, beside the stage name.
            if (firmware_update_status != ScannerDefines.ScannerReturnCodes.STATUS_OK)
                firmwareEvent.message = ScannerDefines.LookupStatusCode(firmware_update_status);
            switch (eventType)
            {
                case 11:
                    _logger.Info("ScanRMDEvent Session Start, id: " + scanner_id);
                    int count;
                    // The session's maxcount becomes the progress denominator. When it is missing
                    // or not a number, 10000 is used.
                    if (Int32.TryParse(XML.GetInnerXml(prmdData, "maxcount"), out count))
                        _devices[scanner_sn].device_state.firmware_count = count;
                    else
                        _devices[scanner_sn].device_state.firmware_count = 10000;
                    firmwareEvent.value = "Session Start";
                    break;
                case 12:
                    firmwareEvent.value = "DL Start";
                    break;
                case 13:
                    int progress;
                    Int32.TryParse(XML.GetInnerXml(prmdData, "progress"), out progress);
                    // With a maximum of 1000 and progress 250, this gives 250 * 100 / 1000 = 25. A
                    // maximum of 0 gives 0, and progress that fails to parse counts as 0.
                    int percent = ((_devices[scanner_sn].device_state.firmware_count > 0) ? (progress * 100 / _devices[scanner_sn].device_state.firmware_count) : 0);
                    firmwareEvent.value = "DL Progress: " + percent;
                     break;
                case 14:
                    firmwareEvent.value = "DL End";
                    break;
                case 15:
                    _logger.Info("ScanRMDEvent Session End, id: " + scanner_id);
                    // This is fired as soon as the scannerID is sent for the imaging scanner, NOT after final DL.
                    firmwareEvent.value = "Session End";
                    break;
                case 16:
                    firmwareEvent.value = "Status: " + ScannerDefines.LookupStatusCode(firmware_update_status);
                    break;
            }
            _logger.Debug(string.Format("ScanRMDEvent id: {0}, stage: {1}", scanner_id, firmwareEvent.value));
            _dataCache.AddEventToCache(firmwareEvent);
            _server.WebSocket.SendAll(firmwareEvent);
        }


        /// <summary>
        /// Handles attach (0) and detach (1) events for a device found by guid. It restores capture
        /// state after a flagged detach, reports a detach during firmware update as
        /// "FirmwareUpdateStarted", and can switch a connecting device to SNAPI. Every event is
        /// cached and broadcast.
        /// </summary>
        private void OnPNPEvent(short eventType, ref string ppnpData)
        {
            string scanner_id;
            XML.GetID(ppnpData, out scanner_id);
            string scanner_model = XML.GetType(ppnpData);
            string scanner_sn = XML.GetSerialNumber(ppnpData);
            Guid reader_guid = new Guid(XML.GetGuid(ppnpData));
            WebsocketEventData PNPEvent = new WebsocketEventData(scanner_sn, "PNPEvent");
            PNPEvent.serialnumber = scanner_sn;
            _logger.Info(string.Format("PNPEvent, scanner id: {0} {1}", scanner_id, PNPEvent.value));
            // The device can be null for a guid the list does not know. Each use below checks for
            // that.
            Scanner s = _devices.FindScannerByGuid(reader_guid);
            // Dont update the scanner's current connection status here. It is updated during deviceList parsing and event registration events.
            switch (eventType)
            {
                case 0:
                    PNPEvent.value = "Connected";
                    // Reconnect after Setup page disconnect.  Reissue Scanning State
                    if (s != null && s.device_state.SetupViewReset)
                    {
                        // The flag was set by an earlier detach while run_view_active was true. It
                        // is cleared here so the restore runs once.
                        s.device_state.SetupViewReset = false;
                        // State Reset
                        bool enable_no_read = (s.device_state.cached_no_read_state.ToLower() == "true");
                        SetCaptureMode(s.serialnumber, false, enable_no_read, false);
                    }
                    break;
                case 1:
                    if (s != null) {
                        // A detach during setup view is remembered so the next attach can restore
                        // capture mode.
                        if (s.device_state.run_view_active) // setup view active
                        {
                            _logger.Debug("We got a disconnect while in Setup View.  Flag this to handle on reconnect.  SN: " + s.serialnumber);
                            s.device_state.SetupViewReset = true; // flag reset on next connect.
                        }
                        // A detach while a firmware update runs is reported as the update starting
                        // rather than as a disconnect.
                        if (s.device_state.firmware_updating)
                        {
                            PNPEvent.value = "FirmwareUpdateStarted";
                        }
                        else
                        {
                            PNPEvent.value = "Disconnected";
                        }
                    }
                    else
                    {
                        PNPEvent.value = "Disconnected";
                    }
                    break;
                default:
                    break;
            }
            /// IMAGING / HID DETECT PATCH
            if (_configMgr.config.ForceSNAPIOnConnect && _server.WebSocket.IsConnected && eventType == 0)
            {
                // Trigger change after connect
                _logger.Debug("PNPEvent mode of connecting reader: " + scanner_model);
                // Runs only on attach, when ForceSNAPIOnConnect is set and a websocket client is
                // connected, and only for types that GetMode maps to a mode.
                ScannerDefines.ScannerModes orig_mode;
                if (ScannerDefines.GetMode(scanner_model, out orig_mode))
                {
                    _logger.Debug("PNPEvent: Changing mode to SNAPII.");
                    
                    // Fix for boot race condition / mode switching to snapi while rebooting to snapi from multiscan.
                    if (orig_mode != ScannerDefines.ScannerModes.SNAPI)
                    {
                        // A type whose mode is already SNAPI is not cached, so the cached restore
                        // mode is not replaced by SNAPI.
                        _dataCache.AddModeToCache(UInt32.Parse(scanner_id), orig_mode.ToString());
                    }

                    // The permanent switch is skipped when the device's recorded host_mode_switch
                    // already equals the type's mode, and for devices not in the list.
                    if (s != null && orig_mode != s.device_state.host_mode_switch)
                    {
                        SetMode(UInt32.Parse(scanner_id), ScannerDefines.ScannerModes.SNAPI, true);
                    }
                }
            }

            _dataCache.AddEventToCache(PNPEvent);
            _server.WebSocket.SendAll(PNPEvent);
        }

        /// <summary>
        /// Handles a completed image (type 1) and transfer progress (type 2), then caches and
        /// broadcasts the event. Any exception is logged and ends the handler, so no event is sent
        /// and image_wait may stay unset.
        /// </summary>
        private void HandleImageEvent(short eventType, int size, short imageFormat, object sfImageData, string pScannerData)
        {
            _logger.Info("ImageEvent type: " + ScannerDefines.LookupImageEventType(eventType));
            string serial = XML.GetSerialNumber(pScannerData);
            try
            {
                WebsocketEventData imageData = new WebsocketEventData(serial, "ImageEvent");
                imageData.serialnumber = XML.GetSerialNumber(pScannerData);

                switch (eventType)
                {
                    case 1:
                        // Attribute 6003 on the child is set back to SAME_AS_BARCODE, without
                        // persisting, once the requested image has arrived.
                        SetAttribute(_devices.GetChildSN(serial), 6003, (int)ScannerDefines.CaptureParameters.SAME_AS_BARCODE, false);
                        _logger.Debug($"ImageEvent id: {imageData.event_ids.this_id}, sn: {serial}, format: {ScannerDefines.GetFileType(imageFormat)}");
                        // The image is cached in its original format under this event's id before
                        // any conversion.
                        _dataCache.AddImageToCache(imageData.event_ids.this_id, sfImageData);
                        // With TiffToPng enabled and a TIFF image, a PNG copy is also cached under
                        // a new id. The URL then points at the PNG and the value at the original.
                        if(_configMgr.config.TiffToPng && imageFormat == (short)SsiImageTypes.Tiff)
                        {
                            Array sfImageArray = (Array)sfImageData;
                            byte[] data = new byte[sfImageArray.LongLength];
                            sfImageArray.CopyTo(data, 0);
                            using (MemoryStream source = new MemoryStream(data))
                            using (System.Drawing.Image imageIn = System.Drawing.Image.FromStream(source))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                sfImageArray = ms.ToArray();
                            }
                            UInt32 png_id = WebsocketEventData.GetID();
                            _dataCache.AddImageToCache(png_id, sfImageArray);
                            imageData.url = string.Format("http://localhost:{2}/api/v1/image/{0}.{1}", png_id, "png", _configMgr.config.ServerPort);
                            // Keep type identifiable for transfer via socket
                            imageData.value = string.Format("http://localhost:{2}/api/v1/image/{0}.{1}", imageData.event_ids.this_id, ScannerDefines.GetFileType(imageFormat), _configMgr.config.ServerPort);
                        }
                        else
                            imageData.url = string.Format("http://localhost:{2}/api/v1/image/{0}.{1}", imageData.event_ids.this_id, ScannerDefines.GetFileType(imageFormat), _configMgr.config.ServerPort);
                        // Links the image to the barcode event that HandleBarcodeEvent recorded
                        // before starting the capture.
                        imageData.event_ids.barcode_event_id = _devices[serial].device_state.barcode_event_id;
                        imageData.event_ids.parent_id = _devices[serial].device_state.parent_image_id; // Before overwriting it.
                        // The event's parent id is read first and then replaced by this image's
                        // id, so the next image links to this one.
                        _devices[serial].device_state.parent_image_id = imageData.event_ids.this_id;
                        // Releases a GetScannerImage call waiting on this device.
                        _devices[serial].device_state.image_wait.Set();
                        break;
                    case 2:
                        // Progress figures are read from the driver XML and sent as "Max" and
                        // "Progress".
                        int totalPackets = 0, pktsTransferred = 0;
                        string varName = string.Empty, value = string.Empty;
                        XmlReaderRaptor xmlReader = new XmlReaderRaptor();
                        xmlReader.ReadXmlString_FW(pScannerData, out totalPackets, out pktsTransferred, out varName, out value);
                        imageData.source = "ImageTransferEvent";
                        imageData.value = string.Format("Max: {0}, Progress: {1}", totalPackets, pktsTransferred);
                        break;

                    default:
                        break;
                }
                // Event types other than 1 and 2 are still cached and broadcast with no value.
                _dataCache.AddEventToCache(imageData);
                _server.WebSocket.SendAll(imageData);
            }
            catch (Exception e)
            {
                _logger.Error("OnImageEvent Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Copies the driver's array into a managed byte array and the text into a new string, so
        /// HandleImageEvent works on its own copies instead of the ref parameters.
        /// </summary>
        private void OnImageEvent(short eventType, int size, short imageFormat, ref object sfImageData, ref string pScannerData)
        {
            byte[] data;
            string pScannerText = string.Copy(pScannerData);
            Array sfImageArray = (Array) sfImageData;
            data = new byte[sfImageArray.Length];
            sfImageArray.CopyTo(data, 0);
            HandleImageEvent(eventType, size, imageFormat, data, pScannerText);
        }

        /// <summary>
        /// Builds a barcode event from the driver XML. It decodes the hex datalabel, strips amble
        /// characters for the listed models, parses X-Mode decode reports and bounding-box numbers,
        /// and may start an image capture. The event is cached and then broadcast.
        /// </summary>
        private void HandleBarcodeEvent(short eventType, string pscanData)
        {
            System.Diagnostics.Stopwatch metrics = System.Diagnostics.Stopwatch.StartNew();
            string scanner_sn = XML.GetSerialNumber(pscanData);
            string scanner_id;
            XML.GetID(pscanData, out scanner_id);
            string model = XML.GetModelNumber(pscanData);
            _logger.Info(string.Format("BarcodeEvent, scanner id: {0}", scanner_id));
            EventBarcodeData barcodeEvent = new EventBarcodeData(scanner_sn, "BarcodeEvent");
            barcodeEvent.barcodedata.rawdata = XML.GetInnerXml(pscanData, "rawdata");
            _logger.Debug(barcodeEvent.barcodedata.rawdata);
            if (!Int32.TryParse(XML.GetInnerXml(pscanData, "datatype"), out barcodeEvent.barcodedata.datatype))
                barcodeEvent.barcodedata.datatype = 0;
            barcodeEvent.barcodedata.datalabel = XML.GetInnerXml(pscanData, "datalabel");
            barcodeEvent.barcodedata.ambles = GetAmbles(_devices.GetChildScanner(scanner_sn));
            barcodeEvent.url = string.Format("http://localhost:{1}/api/v1/event/{0}", barcodeEvent.event_ids.this_id, _configMgr.config.ServerPort);
            // The datalabel is space-separated hex tokens; "0x41 0x42 0x0d" becomes the characters
            // 'A', 'B' and a carriage return. The buffer has one slot per token.
            string[] datatokens = barcodeEvent.barcodedata.datalabel.Replace("0x", "").Split(' ');
            int buflen = datatokens.Length;
            char[] buffer = new char[buflen];
            int j = 0;
            foreach (string num in datatokens)
            {
                if (j >= buflen)
                    break;
                else
                    buffer[j++] = Convert.ToChar(Convert.ToByte(num, 16));
            }
            _logger.Debug("Barcode Data pre-parse: " + new string(buffer));
            barcodeEvent.barcodedata.decoder = DataFormatEnum.Default;
            int startIndex = 0;
            int end_length = buflen;
            // For these model strings, amble characters that the scanner adds are removed from
            // both the value and the datalabel.
            if (model.Contains("FLB3678") || model.Contains("12-9000937") || model.Contains("V450-AK"))
            {
                int prefix = barcodeEvent.barcodedata.ambles.prefix;
                // Drops the first digit of a combined amble value, which is the category, leaving
                // the key code: 1013 gives "013", that is 13. Values below 1000 become 0.
                prefix = (prefix >= 1000) ? Int32.Parse(barcodeEvent.barcodedata.ambles.prefix.ToString().Substring(1)) : 0;
                int suffix1 = barcodeEvent.barcodedata.ambles.suffix1;
                suffix1 = (suffix1 >= 1000) ? Int32.Parse(barcodeEvent.barcodedata.ambles.suffix1.ToString().Substring(1)) : 0;
                int suffix2 = barcodeEvent.barcodedata.ambles.suffix2;
                suffix2 = (suffix2 >= 1000) ? Int32.Parse(barcodeEvent.barcodedata.ambles.suffix2.ToString().Substring(1)) : 0;
                // When the first character matches the prefix key code, it is skipped in the
                // value, and the datalabel loses its first five characters: one "0xNN" token and
                // its space.
                if (buffer[0] == prefix)
                {
                    startIndex++;
                    end_length--;
                    barcodeEvent.barcodedata.datalabel = barcodeEvent.barcodedata.datalabel.Substring(5); // Remove the prefix token.
                }
                // With a second suffix, suffix 1 is expected one character before the end; without
                // it, at the last character.
                int end_index = (suffix2 == 0) ? 1 : 2;
                // An empty datalabel still yields one token, so buflen is at least 1 and
                // buffer[buflen - 1] stays in range; suffix 1 is looked for only where it fits.
                if (buffer[buflen - 1] == suffix2)
                {
                    end_length--;
                    // With suffix 1 = 13 and suffix 2 = 10, data ending in carriage return then
                    // line feed loses both characters, and end_length drops by 2.
                    if (buflen >= end_index && buffer[buflen - end_index] == suffix1)
                    {
                        end_length--;
                    }
                }
                else if (buffer[buflen - 1] == suffix1)
                {
                    end_length--;
                }
                // Strip suffixes
                if (end_length < barcodeEvent.barcodedata.datalabel.Split(' ').Length)
                    barcodeEvent.barcodedata.datalabel = barcodeEvent.barcodedata.datalabel.Substring(0, Math.Max((end_length * 5) - 1, 0));
                // When the datalabel is cut, it keeps end_length tokens at five characters each
                // minus the last space; end_length 2 keeps 9 characters, such as "0x41 0x42".
                _logger.Debug(string.Format("Cradle detected.  Parsing ambles and setting start index to {0} and end_length to {1}", startIndex, end_length));
            }
            // The value covers the buffer from after any prefix up to before any suffixes.
            string value = new string(buffer, startIndex, end_length);
            string logType = "(Z)";
            const string xmldecl = "<decode ";
            // parsing the X-Mode decode report
            if (value.Length > 20 && value.Substring(0, xmldecl.Length) == xmldecl && value.Contains("</decode>"))
            {
                // A value longer than 20 characters that starts with "<decode " and contains
                // "</decode>" is treated as an X-Mode report.
                _logger.Debug("X-Mode decode report found.");
                barcodeEvent.barcodedata.decoder = DataFormatEnum.Raw_X_Mode;
                //strip out everything after </decode> as some labels contain extra data (hex bytes after the xml tag)
                logType = "(X)";
                // Anything after the closing tag is dropped before the XML is loaded.
                value = value.Substring(0, value.IndexOf("</decode>") + "</decode>".Length);
                XmlDocument xmldoc = new XmlDocument();
                try
                {
                    xmldoc.LoadXml(value);
                    XmlNode decodenode = xmldoc.SelectSingleNode("decode");
                    if (decodenode != null)
                    {
                        //decode 'unicode' if present:
                        barcodeEvent.value = decodenode.Attributes["data"].InnerText.Contains(@"\") ? StringHelper.ReplaceHexWithUnicode(decodenode.Attributes["data"].InnerText) : decodenode.Attributes["data"].InnerText;
                        // The data attribute replaces both datalabel and rawdata, while the value
                        // gets the unicode-decoded form when it contains backslashes.
                        barcodeEvent.barcodedata.datalabel = decodenode.Attributes["data"].InnerText;
                        barcodeEvent.barcodedata.rawdata = decodenode.Attributes["data"].InnerText;
                        XmlNode boundingbox = decodenode.SelectSingleNode("boundingBox");
                        if (boundingbox != null)
                        {
                            // Corner attributes x0..x3 and y0..y3 are stored as pairs, so x0 goes
                            // to index 0, y0 to 1, and so on up to y3 at index 7. Values that fail
                            // to parse stay 0.
                            barcodeEvent.barcodedata.corners = new int[8];
                            for(j=0; j < 4; ++j)
                            {
                                Int32.TryParse(boundingbox.Attributes["x" + j.ToString()].InnerText, out barcodeEvent.barcodedata.corners[j * 2]);
                                Int32.TryParse(boundingbox.Attributes["y" + j.ToString()].InnerText, out barcodeEvent.barcodedata.corners[1 + j * 2]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error parsing X-Mode xml data: " + value, ex);
                }
            }
            else
            {
                barcodeEvent.value = value;
            }
            // A failed X-Mode parse leaves the value null, and it is replaced with "parse error".
            if (barcodeEvent.value == null)
                barcodeEvent.value = "parse error";
            // code for parsing the capture bounding box pixel data
            if (_devices[scanner_sn].device_state.auto_image_capture == true)
            {
                // Image capture mode is on.
                _devices[scanner_sn].device_state.barcode_event_id = barcodeEvent.event_ids.this_id;
                // A new barcode starts a new image chain, so the parent image link is cleared.
                _devices[scanner_sn].device_state.parent_image_id = 0;// Clear any links
                ImageCaptureType imageParam;
                // Nine trailing space-separated numbers of up to four digits each are read as
                // eight corner values plus one final number, which is dropped.
                if (System.Text.RegularExpressions.Regex.IsMatch(barcodeEvent.value, @"( [-]?[0-9]{1,4}){9}$"))
                {
                    string[] parsed_values = barcodeEvent.value.Split(' ');
                    int index_offset = 0;
                    if (parsed_values.Length > 9)
                    {
                        // For "ABC 1 2 3 4 5 6 7 8 9" (21 characters), the last token is skipped,
                        // adding 2 to the offset, and "1".."8" fill corners 0..7, adding 16. The
                        // 18 trailing characters are then removed, leaving "ABC".
                        int index = parsed_values.Length - 2;
                        index_offset += parsed_values[index + 1].Length + 1;
                        barcodeEvent.barcodedata.corners = new int[8];
                        for (int i = 7; i >= 0; i--)
                        {
                            index_offset += 1 + parsed_values[index].Length;
                            Int32.TryParse(parsed_values[index--], out barcodeEvent.barcodedata.corners[i]);
                        }
                        barcodeEvent.value = barcodeEvent.value.Remove(barcodeEvent.value.Length - index_offset);
                    }
                }

                // A value of "NR" with datatype 1 requests a no-decode image; anything else
                // requests a decode image.
                if (barcodeEvent.value == "NR" && barcodeEvent.barcodedata.datatype == 1)
                {
                    imageParam = ImageCaptureType.NoDecodeImage;
                }
                else
                {
                    imageParam = ImageCaptureType.DecodeImage;
                }
                // The capture is requested without waiting. Its image arrives later through
                // HandleImageEvent, which links it to the barcode_event_id set above.
                _logger.Debug("Initiate Image Capture " + imageParam.ToString() + " for " + scanner_sn);
                // Async Call (Fire and Forget) the capture command Necessary on fixed, since mode switch is required.
                GetScannerImage(scanner_sn, imageParam, 0, false);
            }

            // The "(Z)" or "(X)" tag is added only after the capture logic has used the value.
            if (DebugModeDecoder)
            {
                barcodeEvent.value = logType + barcodeEvent.value;
            }
            // Cached before it is broadcast, so a client that follows the URL finds the event.
            _dataCache.AddEventToCache(barcodeEvent);
            _server.WebSocket.SendAll(barcodeEvent);
            metrics.Stop();
            _logger.Debug("Event Timing: " + metrics.ElapsedMilliseconds.ToString());
        }

        /// <summary>
        /// Copies the driver text and then handles it under a lock, logging any exception so that
        /// none reaches the driver callback.
        /// </summary>
        private void OnBarcodeEvent(short eventType, ref string pscanData)
        {
            //Protect against rapid-fire multi-parameter processing.
            string pscanText = string.Copy(pscanData);
            // The lock object is static, so barcode handling is serialized across all controller
            // instances.
            lock (BarcodeEventLockObject)
            {
                try
                {
                    // Due to the way webSocket is initialized, Lazy etc, a race condition can exist where an event fires
                    // while the Socket is active.  Wrapping this function in a lock will protect against this as well as
                    // prevent conflicting events from processing at the same time.  Specifically, we want to cache all events prior
                    // to serializing any output for simplicity.
                    HandleBarcodeEvent(eventType, pscanText);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to Handle Barcode Event. ", e);
                }
            }
        }
        /// <summary>
        /// Shared by every instance.
        /// </summary>
        private static object BarcodeEventLockObject = new object();

        /// <summary>
        /// DocCap_ID and SigCap_ID are compared with the binary event's data format. RS, GS and EOT
        /// are the ASCII control bytes the envelope parser splits on, and bc_filetype marks the
        /// barcode envelope.
        /// </summary>
        struct ISO15434Defs
        {
            public const byte DocCap_ID = 0xB5;
            public const byte SigCap_ID = 0x69;
            public const byte RS = 0x1E;
            public const byte GS = 0x1D;
            public const byte EOT = 0x04;
            public const string bc_filetype = "BarCode";
        }

        /// <summary>
        /// The numeric values are compared with the first byte of a signature packet and with the
        /// image format of image events.
        /// </summary>
        public enum SsiImageTypes : int
        {
            Unknown = 0,
            Jpeg = 1,
            Bmp = 3,
            Tiff = 4,
        }

        /// <summary>
        /// Used only to check the type byte of a signature packet. An unknown value is logged and
        /// parsing continues.
        /// </summary>
        public enum CaptureTypes : int
        {
            DocCap = 0,
            SigCap_Type2 = 2,
            SigCap_Type5 = 5,
            SigCap_Type7 = 7,
            SigCap_Type8 = 8,
            SigCap_Type9 = 9,
        }

        /// <summary>
        /// Splits binary capture packets into envelopes, each with a file type, a length and data
        /// bytes.
        /// </summary>
        class ISO15434formatEnvelope
        {
            /// <summary>
            /// The first four bytes hold the big-endian length of the rest of the packet; a
            /// 100-byte array must start 00 00 00 60 (96). Byte 4 must be zero, and bytes 5 to 7
            /// must read "[)&gt;".
            /// </summary>
            private static bool ValidatePacket(byte[] arr)
            {
                UInt32 size = (UInt32)(arr[0] << 24 | arr[1] << 16 |
                            arr[2] << 8 | arr[3]);
                _logger.Debug("sfBinaryData size: " + size);
                if (size + 4 != arr.Length)
                {
                    _logger.Debug("packetlength does not match sfBinaryData length.");
                    return false;
                }
                if (arr[4] != 0)
                    //UII header, skip for now (conformance header for 15434 version 9 
                    return false;
                //Validate UII header
                if (System.Text.Encoding.UTF8.GetString(arr, 5, 3) != "[)>") //compare "[)>"
                {
                    _logger.Debug("Invalid UII header");
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Returns an empty list for any other packet type or a document packet that fails
            /// validation. A signature packet always adds one envelope, which is empty when its
            /// parsing failed.
            /// </summary>
            public static List<ISO15434Envelope> GetEnvelopes(byte[] arr, Int16 packetType)
            {
                List<ISO15434Envelope> envelopeList = new List<ISO15434Envelope>();
                // Index 9 is past the four length bytes, the zero byte, the three-byte header and
                // one further byte.
                int i = 9;
                ISO15434Envelope env;
                bool Loop = false;
                switch (packetType)
                {
                    case ISO15434Defs.SigCap_ID: //sigcap event only contains image
                        {
                            env = new ISO15434Envelope();
                            processSigCapContent(ref env, arr);
                            envelopeList.Add(env);
                        }
                        break;
                    case ISO15434Defs.DocCap_ID: //doccap may contain presentationid, barcode, and image.
                        {
                            if (ValidatePacket(arr))
                            {
                                // getNext returns 0 at EOT or on any error, which ends the loop.
                                // Position 0 can never be a real next index because parsing starts
                                // at 9.
                                do
                                {
                                    env = new ISO15434Envelope();
                                    i = getNext(ref env, arr, i);
                                    Loop = (i > 0);
                                    if (Loop)
                                        envelopeList.Add(env);
                                } while (Loop);
                            }
                        }
                        break;
                }
                return envelopeList;
            }
            /// <summary>
            /// Starting at index, skips envelopes until one with format indicator 9, then reads its
            /// GS-separated file type, an ignored size, the data length and the data. It returns
            /// the index after the closing RS, or 0 at EOT or on any error.
            /// </summary>
            private static Int32 getNext(ref ISO15434Envelope env, byte[] data, Int32 index)
            {
                bool is_barcode = false;
                do
                {
                    try
                    {
                        if (data[index] == ISO15434Defs.EOT)
                        {
                            return 0; // EOT
                        }
                        // Two ASCII digits form the indicator: "09" gives 9 and "06" gives 6. Text
                        // that is not a number throws and is caught as a general error.
                        Int32 indicator = Int32.Parse(System.Text.Encoding.Default.GetString(data, index, 2));
                        if (indicator < 0 || indicator > 9)
                        {
                            _logger.Debug("Unexpected envelope: " + indicator);
                            return 0; // Parse Error
                        }
                        // Any indicator other than 9 is skipped by jumping past the next RS.
                        if (indicator == 9)
                        {
                            is_barcode = true;
                        }
                        else // skip envelope
                        {
                            index = Array.IndexOf(data, ISO15434Defs.RS, index); // Jump to next RS.
                            if (index < 0)
                                throw new Exception("no Rs found while skipping unsupported envelope " + indicator);
                            index++; // Jump past the RS.
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Debug("error parsing format indicator: ", e);
                        return 0; // General Error
                    }
                } while (!is_barcode); // Find first Barcode Envelope Indicator
                // The byte after the two indicator digits must be GS.
                Int32 next = index + 2; // set to GS
                try
                {
                    if (data[next] != ISO15434Defs.GS)
                    {
                        throw new Exception("expecting Gs after indicator, got " + data[next]);
                    }
                    Int32 fsPos;
                    // The file type runs from after that GS to the next GS.
                    fsPos = Array.IndexOf(data, ISO15434Defs.GS, ++next);// next points to 'type' ex. BarCode
                    env.fileType = System.Text.Encoding.Default.GetString(data, next, fsPos - next);
                    next = fsPos + 1; // next points to image size (is set incorrectly on older units). We dont need it.
                    fsPos = Array.IndexOf(data, ISO15434Defs.GS, next);
                    next = fsPos + 1;//next should point to data size
                    fsPos = Array.IndexOf(data, ISO15434Defs.GS, next);
                    string sizeToken = System.Text.Encoding.Default.GetString(data, next, fsPos - next);
                    // Throws when the size token is not a number, and the envelope is then
                    // discarded.
                    env.dataLength = Int32.Parse(sizeToken);
                    if (env.fileType != ISO15434Defs.bc_filetype) // Barcode can run to end of envelope (size may not be set).
                    {
                        env.dataLength = env.dataLength - 6; // size includes RS and envelope indicator, so remove them.
                        fsPos = fsPos + 6;// normalize the seek pointer
                    }
                    Int32 dataStart = fsPos + 1; // dataStart comes immediately after the size delimiter (GS)
                    env.data = new byte[env.dataLength];
                    Buffer.BlockCopy(data, dataStart, env.data, 0, env.dataLength);
                    // The data must be followed by RS. Otherwise the envelope is discarded and
                    // parsing stops.
                    if (data[dataStart + env.dataLength] != ISO15434Defs.RS)// Verify Record Separator at end of data.
                    {
                        throw new Exception("missing RS after data, got " + data[dataStart + env.dataLength]);
                    }
                    // Points past the RS, where the next envelope's indicator or the EOT byte is
                    // expected.
                    index = dataStart + env.dataLength + 1; // point after the RS
                }
                catch (Exception e)
                {
                    _logger.Debug("Exception parsing Doc Cap 09 envelope: ", e);
                    env = new ISO15434Envelope(); // Don't include any contents in a failed packet.
                    return 0; // Parse error
                }
                return index;
            }
            /// <summary>
            /// A signature packet has a one-byte image format, a one-byte signature type, a
            /// four-byte big-endian length and then the image. Bytes 00 00 01 00 at offsets 2 to 5
            /// copy 256 bytes from offset 6.
            /// </summary>
            private static void processSigCapContent(ref ISO15434Envelope env, byte[] rawData)
            {
                try
                {
                    // A document type byte is only logged, and parsing continues as a signature.
                    if (rawData[1] == 0) // Doc Cap, bail.
                        _logger.Debug("Wrong Cap Type.  Expected Sig Cap, got Doc Cap");
                    if (!Enum.IsDefined(typeof(CaptureTypes), (int)rawData[1]))
                    {
                        _logger.Debug("Invalid Type: " + rawData[1]);
                    }
                    if (!Enum.IsDefined(typeof(SsiImageTypes), (int)rawData[0]))
                    {
                        _logger.Debug("Invalid File Format: " + rawData[0]);
                    }
                    switch (rawData[0])
                    {
                        case (int)SsiImageTypes.Jpeg:
                            env.fileType = "JPEG";
                            break;
                        case (int)SsiImageTypes.Bmp:
                            env.fileType = "BMP";
                            break;
                        case (int)SsiImageTypes.Tiff:
                            env.fileType = "TIFF";
                            break;
                        default:
                            env.fileType = "";
                            break;
                    }
                    // A packet shorter than the stated length makes BlockCopy throw, and the catch
                    // replaces the envelope with an empty one.
                    env.dataLength = (rawData[2] << 24 |
                        rawData[3] << 16 | rawData[4] << 8 |
                        rawData[5]);
                    env.sig_type = rawData[1];
                    env.data = new byte[env.dataLength];
                    Buffer.BlockCopy(rawData, 6, env.data, 0, env.dataLength);
                }
                catch (Exception e)
                {
                    _logger.Debug("Exception parsing Sig Cap packet.", e);
                    env = new ISO15434Envelope(); // Failed packet, don't include...
                }
            }
            /// <summary>
            /// One parsed envelope. dataLength is the number of bytes copied into data, and
            /// sig_type is set only for signature packets.
            /// </summary>
            public class ISO15434Envelope
            {
                public byte[] data;
                public string fileType;
                public Int32 dataLength;
                public Int16 sig_type;
            }
        }
        #endregion Event Handlers
    }
}
