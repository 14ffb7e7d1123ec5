/*
 * Runs reader firmware updates through ExecCmd inherited from CoreZebraController.
 * FirmwareUpdateManager resolves each serial number to a device and picks the image for its model,
 * from a FirmwarePackage or, with no file given, from the device list's per-model files. It then
 * sends an upload command to the device or its parent. LaunchFirmware starts the flash, marks the
 * device and records it in fwUpdateDevices; ResetFWUpdateFlag removes it after enough reset
 * notices. ZebraFirmware copies one reader's properties and issues upload, abort and launch
 * commands for its id.
 */
using RaptorCommon;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RaptorService
{

	#region FirmwareUpdateManager
	internal class FirmwareUpdateManager : CoreZebraController, IFirmwareUpdater
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Device list used to resolve serial numbers, ids, base stations and per-model firmware
        /// file paths.
        /// </summary>
        ZebraDeviceList _devices;

        public FirmwareUpdateManager(ZebraDeviceList devices, IRaptorService service)
			:
			base(service)
        {
            _devices = devices;
            fwUpdateDevices = new List<Scanner>();
		}

		/// <summary>
		/// This list is populated when the LaunchFirmware method is called. Elements are removed from the list
		/// when ResetFWUpdateFlag has been called enough times for a particular reader.
		/// </summary>
		public List<Scanner> fwUpdateDevices { get; private set; }

        /// <summary>
        /// Called once per reset notice; scanner_id is the numeric id as text, and text that fails
        /// to parse becomes 0.
        /// </summary>
        public void ResetFWUpdateFlag(string scanner_id)
        {
            uint id;
            _logger.Debug($"Resetting FW update flag for scanner id: {scanner_id}");
            uint.TryParse(scanner_id, out id);

            // Matches a listed device itself or any of its child scanners, so a notice from a
            // cradled scanner counts against its cradle's entry.
            int i = fwUpdateDevices.FindIndex(s => s.id == id || s.scanners.FindIndex(c => c.id == id) != -1);
            if (i >= 0)
            {
                var dev = fwUpdateDevices[i];
                dev.device_state.firmware_reset_count++;
                // A non-cradle entry is removed on its first notice. A cradle with two child
                // scanners survives two notices and is removed on the third, when the count 3
                // exceeds 2.
                if (!dev.IsCradle() || dev.device_state.firmware_reset_count > dev.scanners.Count)
                {
                    _logger.Debug($"Removing entry {id} in _fwUpdateDevices at index {i}");
                    fwUpdateDevices.RemoveAt(i);
                }
            }
            else
            {
                _logger.Debug($"No entry if _fwUpdateDevices found for reader id {id}");
            }
        }

        /// <summary>
        /// Returns how many entries were removed; matching is by Guid, so every entry for that
        /// device goes.
        /// </summary>
        public int RemoveScanner(Guid guid)
        {
            return fwUpdateDevices.RemoveAll(x => x.guid == guid);
        }

        /// <summary>
        /// Returns one status per requested serial number, in request order; the list is empty when
        /// a named file yields no firmware.
        /// </summary>
        public List<UpdateReadersStatus> UpdateFirmware(string[] readers, string filename)
        {
            //First try to parse the firmware package
            var package = new FirmwarePackage(RaptorService.GetConfig());
            package.Load(filename);

            var status = new List<UpdateReadersStatus>();
            // An empty or null filename selects release mode, where each reader gets the file the
            // device list holds for its own model.
            var release = string.IsNullOrEmpty(filename);

            // Loading an empty or null name leaves FirmwareAvailable false because neither
            // extension matches, so release mode has to be let through here explicitly.
            if (package.FirmwareAvailable || string.IsNullOrEmpty(filename))
            {
                foreach (var sn in readers)
                {
                    var ok = true;

                    _logger.Info("Initiating firmware update for: " + sn);
                    // Stays at 1 unless an upload is started; the reader's status is true only
                    // when the upload returns STATUS_OK.
                    int result = 1;
                    Scanner scanner;
                    if (_devices.ScannerExists(sn, out scanner))
                    {
                        var part = new ScannerPartNumber(scanner.firmware);
                        // release stays true for the whole loop, so the package is reloaded for
                        // each reader even though filename now holds the previous reader's path.
                        if (release)
                        {
                            filename = _devices.GetFilePath(part.product_model);
                            package.Load(filename);
                        }

                        // No file listed for this model marks the reader failed, though the
                        // lookups below still run.
                        if (filename.Length == 0)
                        {
                            ok = false;
                        }

                        //If the device being updated is a base station, we can just update using the SN
                        //If this is a standand alone scanner, we should use the parent ID.
                        uint id = scanner.device_state.parent_scanner_id == 0 ? scanner.id : scanner.device_state.parent_scanner_id;

                        var file = package.GetFirmware(part.product_model);

                        if (file != "")
                        {
                            // The upload goes to the id chosen above. A scanner with id 12 and
                            // parent_scanner_id 4 is updated through id 4, while one with parent 0
                            // uses its own id.
                            result = StartFirmwareUpload(id, file);
                        }
                        else
                        {
                            //or if it is a 3678 and someone called this function with a 3678 SN then we are updating
                            //using the main firmware
                            Scanner baseStation;
                            // A DS3678 with no image of its own falls back to the image for its
                            // base station's model, still sent to the id chosen above.
                            if (part.product_model == ScannerModels.DS3678 && _devices.ScannerExists(_devices.GetBaseStationSN(sn), out baseStation))
                            {
                                part = new ScannerPartNumber(baseStation.firmware);
                                file = package.GetFirmware(part.product_model);
                                if (file != "")
                                {
                                    result = StartFirmwareUpload(id, file);
                                }
                            }
                        }
                    }

                    // True only when a file path was found and the upload command returned
                    // STATUS_OK.
                    status.Add(new UpdateReadersStatus(sn, (ok && result == ScannerDefines.ScannerReturnCodes.STATUS_OK)));
                }
            }
            else
            {
                _logger.Info("Firmware was not available. file: " + filename);
                package.Dispose();
            }

            package.Dispose();

            return status;

        }

        /// <summary>
        /// This method initiates the firmware upload by calling the ExecCmd() method.
        /// </summary>
        /// <param name="scanner_id">The SN or Product ID of the Zebra reader (i.e. 131083, 4780CC2BE)</param>
        /// <param name="filename">The fully qualified path to the .DAT or .zip file containing the update from the Zebra support site </param>
        /// <returns></returns>
        private int StartFirmwareUpload(uint scanner_id, string filename)
        {
            _logger.Info("Updating firmware id: " + scanner_id.ToString() + ", file: " + filename);

            //FW update is internal action 5016
            int action = (int)ZebraCommandCode.ScannerUpdateFirmware;

            //This builds the XML parameter for the internal action and calls the ExecCmd()
            // method which actually calls the internal action.
            string StrArgv = "<inArgs><scannerID>" + scanner_id.ToString() +
                            "</scannerID><cmdArgs><arg-string>" + System.Security.SecurityElement.Escape(filename) + "</arg-string>" +
                            "<arg-int>2</arg-int></cmdArgs></inArgs>";

            Int32 intRetCode;
            string outXML;
            // The path is XML-escaped so characters such as & or < cannot break the argument
            // document; the scanner id goes in as decimal text.
            ExecCmd(action, ref StrArgv, out outXML, out intRetCode);

            _logger.Debug(ScannerDefines.LookupStatusCode(intRetCode));

            // The raw status code is returned, and callers compare it with
            // ScannerDefines.ScannerReturnCodes.STATUS_OK.
            return intRetCode;
        }

        /// <summary>
        /// Sends the abort to the scanner_id of the base station the device list returns for
        /// reader_sn, and returns that status code as text.
        /// </summary>
        public string AbortUpdateFirmware(string reader_sn)
        {
            var action = (int)ZebraCommandCode.AbortUpdateFirmware;

            var sc = _devices.GetBaseStation(reader_sn);

            var scanner_id_xml = GetScannerXML(sc.scanner_id);

            Int32 statusCode;
            string outXML;
            ExecCmd(action, ref scanner_id_xml, out outXML, out statusCode);

            return ScannerDefines.LookupStatusCode(statusCode);
        }

        /// <summary>
        /// A child scanner's id is swapped for its parent's, so the flash is launched on the base
        /// station and fwUpdateDevices tracks the base station.
        /// </summary>
        public bool LaunchFirmware(uint id)
        {
            var dev = _devices.FindScannerByID(id);

            if (dev != null && dev.device_state.parent_scanner_id != 0)
            {
                //If we have been given a scanner id, need to update the base station
                dev = _devices.FindScannerByID(dev.device_state.parent_scanner_id);
            }

            // dev may still be null here; the null-conditional then logs an empty serial number.
            _logger.Debug("Setting FW update flag for scanner sn: " + dev?.serialnumber);

            int result = 1;
            //Add the scanner to the fwUpdateDevices list 
            if (dev != null)
            {
                //Store the id of the base station
                dev.device_state.firmware_reset_count = 0;
                // Resetting the count gives ResetFWUpdateFlag a fresh tally for this launch. The
                // device is added before the command is sent and stays listed even if ExecCmd
                // reports failure.
                dev.updating_firmware = true;
                fwUpdateDevices.Add(dev);

                _logger.Debug($"Launching Firmware Update for scanner sn: {dev.serialnumber}");

                var action = (int)ZebraCommandCode.DoFirmwareUpdate;
                var scanner_xml = GetScannerXML(dev.id);

                Int32 statusCode;
                string outXML;
                ExecCmd(action, ref scanner_xml, out outXML, out statusCode);
                result = statusCode;
            }

            return (result == ScannerDefines.ScannerReturnCodes.STATUS_OK);
        }
    }
    #endregion

    #region Zebra Firmware
    /// <summary>
    /// Holds a copy of one reader's properties beside command helpers for that reader's id; its
    /// DataMember names match those declared on IScanner.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", MessageId = "id", Justification = "Newtonsoft.JSON handles differnce in cases")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "type", Justification = "Matching JSON definition")]
    internal class ZebraFirmware : CoreZebraController, IScanner
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private uint scanner_id;
        private uint base_station_id;
        private string filename;

        /// <summary>
        /// Copies the reader's properties and takes its id as scanner_id; filename is not set here
        /// and stays null.
        /// </summary>
        public ZebraFirmware(Scanner scanner, IRaptorService service)
			: base(service)
		{
			this.id = scanner.id;
			this.scanner_id = scanner.id;
			this.device_state = scanner.device_state;
			this.mfgDate = scanner.mfgDate;
			this.firmware = scanner.firmware;
			this.name = scanner.name;
			this.type = scanner.type;
			this.serialnumber = scanner.serialnumber;
			this.model = scanner.model;
			this.guid = scanner.guid;
			this.handle = scanner.handle;
			this.port = scanner.port;
			this.claimed = scanner.claimed;
			this.useHID = scanner.useHID;
			this.exit_mode = scanner.GetExitMode().ToString();
			this.rev_compare = scanner.rev_compare;
			this.updating_firmware = scanner.updating_firmware;

			foreach (var sc in scanner.scanners)
			{
			}
		}

		/// <summary>
		/// Sends the same upload command as FirmwareUpdateManager.StartFirmwareUpload, using the
		/// scanner_id and filename fields.
		/// </summary>
		private int StartFirmwareUpload()
        {
            _logger.Info("Updating firmware id: " + scanner_id.ToString() + ", file: " + filename);

            //FW update is internal action 5016
            int action = (int)ZebraCommandCode.ScannerUpdateFirmware;

            //This builds the XML parameter for the internal action and calls the ExecCmd()
            // method which actually calls the internal action.
            string StrArgv = "<inArgs><scannerID>" + scanner_id.ToString() +
                            "</scannerID><cmdArgs><arg-string>" + System.Security.SecurityElement.Escape(filename) + "</arg-string>" +
                            "<arg-int>2</arg-int></cmdArgs></inArgs>";

            Int32 intRetCode;
            string outXML;
            ExecCmd(action, ref StrArgv, out outXML, out intRetCode);

            _logger.Debug(ScannerDefines.LookupStatusCode(intRetCode));

            return intRetCode;
        }

        /// <summary>
        /// Sent straight to this object's scanner_id with no base station lookup, and true only for
        /// STATUS_OK.
        /// </summary>
        public bool AbortUpdateFirmware()
        {
            var action = (int)ZebraCommandCode.AbortUpdateFirmware;

            var scanner_xml = GetScannerXML(scanner_id);

            Int32 statusCode;
            string outXML;
            ExecCmd(action, ref scanner_xml, out outXML, out statusCode);

            return (statusCode == ScannerDefines.ScannerReturnCodes.STATUS_OK);
        }

        private bool LaunchFirmware()
        {
            var action = (int)ZebraCommandCode.DoFirmwareUpdate;
            var scanner_xml = GetScannerXML(scanner_id);

            Int32 statusCode;
            string outXML;
            ExecCmd(action, ref scanner_xml, out outXML, out statusCode);

            return (statusCode == ScannerDefines.ScannerReturnCodes.STATUS_OK);
        }

        /// <summary>
        /// A model string containing any of the three markers anywhere in it counts as a cradle.
        /// </summary>
        public bool IsCradle()
        {
            return model.Contains("FLB3678") || model.Contains("12-9000937") || model.Contains("V450-AK");
        }

        /// <summary>
        /// True for this reader's own id or the id of a direct child in scanners; deeper nesting is
        /// not searched.
        /// </summary>
        public bool ContainsID(uint id)
        {
            if (this.id == id) return true;
            if (scanners.Exists(s => s.id == id)) return true;
            return false;
        }

        /// <summary>
        /// The constructor does not set it, so it holds the enum default, DS3608, until assigned.
        /// </summary>
        [JsonIgnore]
        public ScannerModels ModelType { get; set; }

        public DeviceState device_state { get; set; }

        [DataMember(Name = "mfgDate")]
        public string mfgDate { get; set; }

        [DataMember(Name = "firmware")]
        public string firmware { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "type", IsRequired = true)]
        public string type { get; set; }

        public int handle { get; set; }

        [DataMember(Name = "id")]
        public UInt32 id { get; set; }

        [DataMember(Name = "serialnumber")]
        public string serialnumber { get; set; }

        [DataMember(Name = "model")]
        public string model { get; set; }

        [DataMember(Name = "guid", IsRequired = true)]
        public Guid guid { get; set; }

        [DataMember(Name = "port")]
        public string port { get; set; }

        [DataMember(Name = "claimed", IsRequired = true)]
        public bool claimed { get; set; }

        [DataMember(Name = "scanners", IsRequired = true)]
        public List<Scanner> scanners { get; set; }

        [DataMember(Name = "useHID", IsRequired = true)]
        public bool useHID { get; set; }

        /// <summary>
        /// Filled from the source reader's GetExitMode result as text; IScanner does not declare
        /// this property.
        /// </summary>
        [DataMember(Name = "exit_mode", IsRequired = true)]
        public string exit_mode { get; set; }

        [DataMember(Name = "rev_compare", IsRequired = true)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ScannerRevCompare rev_compare { get; set; }

        [DataMember(Name = "updating_firmware", IsRequired = true)]
        public bool updating_firmware { get; set; }
    }
    #endregion
}
