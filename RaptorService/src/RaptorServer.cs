/*
 * Hosts the device server behind a websocket controller. The constructor subscribes to socket
 * events, loads the attribute and keycode JSON files, builds the device controller and its device
 * list, empties the upload folder and may start the tray app. Most public methods forward to
 * _zebraController, _devices or _dataCache. Generated barcodes are stored in the cache under a
 * random tag, and callers pass that tag back to GetGeneratedBarcode. Each incoming socket message
 * is tried first as a runview command, then by the controller's handler, then as a 'z' command,
 * and the reply goes back to the sending port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using System.Diagnostics;
using RaptorCommon;
using System.Drawing;
using RaptorPipes;

namespace RaptorService
{
	public class RaptorServer : IDisposable, IDeviceServer
	{
		/// <summary>
		/// Named after the declaring type, so log lines from this class carry the RaptorServer
		/// logger name.
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Shared across all calls to RandomString; one instance avoids repeated seeds when tags
		/// are generated in quick succession. Random is not thread safe, so RandomString takes it
		/// under a lock.
		/// </summary>
		private static Random _random = new Random();

        /// <summary>
        /// Returns the live list, not a copy. It is null if the settings file could not be loaded,
        /// because LoadJsonFile leaves the field untouched on failure.
        /// </summary>
        public List<ZebraAttribute> zebraAttributes { get { return _attributes; } }
        public List<KeyCode> keyCodes { get { return _keycodes; } }

		private RaptorWebSocketController _socketController;
		/// <summary>
		/// Exposes the same controller as GetSocketController, typed as the send-only interface.
		/// </summary>
		public IWebSocketSender WebSocket { get { return _socketController; } }
		private DataCache _dataCache;
		private ReaderSentinel _readerSentinel;
		private ZebraController _zebraController;
		private List<ZebraAttribute> _attributes;
		private List<KeyCode> _keycodes;
        private ZebraDeviceList _devices;
		private ImageCaptureTest _captureTest;

		public const int RANDOM_TAG_LENGTH = 12;
        private IRaptorService _raptorService;
        private ConfigManager _configMgr;


		/// <summary>
		/// The order matters: _dataCache must exist before ZebraController receives it, _devices
		/// comes from that controller, and ReaderSentinel needs both the controller and the socket
		/// controller already built.
		/// </summary>
		public RaptorServer(IRaptorService raptorService, ConfigManager config)
		{
            _raptorService = raptorService;
			_configMgr = config;
            _logger.Info(string.Format("Config info: " + "\r\n" + "    Root:         {0}" + "\r\n" + "    ServerPort:   {1}",
				_configMgr.config.Root, _configMgr.config.ServerPort));

			ShortcutHelper.UpdateWebShortcuts(_configMgr.config.ServerPort);

			_socketController = new RaptorWebSocketController();
			// These three handlers are detached again in Dispose before the socket controller
			// itself is disposed.
			_socketController.IncomingMessage += OnMessageReceived;
			_socketController.SocketConnect += OnWebsocketConnect;
			_socketController.SocketDisconnect += OnWebsocketDisconnect;

			//Setup file cache
			_dataCache = new DataCache();

            // Load up the attributes and keycodes.
            string attributes_file = "settings-config.json";
            string keycodes_file = "keycodes.json";
            // If either file is missing or malformed, the field stays null; LoadJsonFile only logs
            // the error.
            LoadJsonFile(attributes_file, ref _attributes);
            LoadJsonFile(keycodes_file, ref _keycodes);

			//CoreScanner interface
			_zebraController = new ZebraController(this, _dataCache, raptorService);
			_devices = _zebraController.GetDeviceList();

			//Reader sentinel
			_readerSentinel = new ReaderSentinel(_zebraController, _configMgr.config, _socketController);
			// The sentinel receives every incoming message as well, in parallel with
			// OnMessageReceived, and is told when the last socket closes.
			_socketController.AllSocketsDisconnected += _readerSentinel.OnAllSocketsDisconnected;
			_socketController.IncomingMessage += _readerSentinel.OnMessageReceived;

			//Make sure upload directory exists and is empty
			string upload = System.IO.Path.Combine(ConfigManager.GetProgramDataPath(), _configMgr.config.FileUploadDirectory);
			if (System.IO.Directory.Exists(upload))
			{
				_logger.Info("Cleaning out upload directory.");
				DirectoryInfo di = new DirectoryInfo(upload);
				foreach (FileInfo file in di.GetFiles())
				{
					try { file.Delete(); }
					catch (Exception ex) { _logger.Error(string.Format("Unable to delete file {0}.  Exception: {1}", file.Name, ex.Message)); }
				}
			}

			// The tray app starts only when the config asks for it and no tray process is already
			// running. It is looked up in the current working directory; a missing executable is
			// only logged.
			if (config.config.LoadTrayApp)
			{
				if (!ProcessHelper.IsTaskTrayProcessRunning())
				{
					string approot = Directory.GetCurrentDirectory();
					string tasktrayapp = Path.Combine(approot, "WeblinkTaskTrayApp.exe");
					if (File.Exists(tasktrayapp))
					{
						Process.Start(tasktrayapp);
					}
					else
					{
						_logger.Warn("Unable to find tasktray app to launch: " + tasktrayapp);
					}
				}
			}
		}


        public ITrayCommunicator GetCommunicator()
        {
            return _raptorService.GetCommunicator();
        }


        /// <summary>
        /// Wraps the save so that a failure is logged and not thrown to the caller.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                _configMgr.SaveConfig();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save config.", ex);
            }
        }

		/// <summary>
		/// Relative names that are not found are retried by file name alone under the program data
		/// path. For example, a missing "keycodes.json" in the working directory is read from the
		/// program data folder instead.
		/// </summary>
		public static void LoadJsonFile<T>(string filename, ref T container)
		{
			// If the file exists locally, load it.  
			// Otherwise, load it from the program data folder (for the j-vars)
			if (!System.IO.File.Exists(filename)) { filename = System.IO.Path.Combine(ConfigManager.GetProgramDataPath(), Path.GetFileName(filename)); }

			// Load the file into the container.
			try
			{
				using (StreamReader r = File.OpenText(filename))
				{
					var temp_container = JsonConvert.DeserializeObject<T>(r.ReadToEnd());
					// A null result (for example, a file containing just "null") keeps the
					// container's previous value. Exceptions do the same and are only logged.
					if (temp_container != null)
						container = temp_container;
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to load Json File:" + filename + " Err message: " + ex.Message);
			}
		}


		/// <summary>
		/// info must be exactly five '^'-separated fields. For example, "a^b^c^d^e" is accepted and
		/// "a^b" is logged and ignored. LaunchPackage builds the paths and arguments from those
		/// fields.
		/// </summary>
		private void LaunchInstaller(string info)
		{
            _logger.Info("Launching Installer: " + info);
			string[] pkg = info.Split('^');
			if (pkg.Length != 5)
			{
				_logger.Info("Wrong number of fields in info");
				return;
			}
			LaunchPackage package = new LaunchPackage(pkg);

			Process p = new Process();
			p.StartInfo.FileName = Path.Combine(package.ProgramDirectory, package.ProgramName);
			p.StartInfo.Arguments = package.Arguments;
			p.StartInfo.WorkingDirectory = package.WorkingDirectory;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			try
			{
				p.Start();
                _raptorService.SendMessage(PipeCommands.InstallStarted, package.PackageType.ToString());
                // This blocks the calling thread until the installer exits. InstallComplete is
                // sent only if the start and the wait both succeed; an exception skips it, but
                // "Install finished" is still logged.
                p.WaitForExit();
                _raptorService.SendMessage(PipeCommands.InstallComplete, package.PackageType.ToString());
			}
			catch (Exception ex)
			{
				_logger.Info("Exception running installer: " + ex.Message);
			}
			finally
			{
				p.Dispose();
			}
			_logger.Info("Install finished");
		}


        public ConfigManager GetConfig()
        {
            return _configMgr;
        }


        public ConfigInfo GetServerConfig()
        {
            return _configMgr.config;
        }


        /// <summary>
        /// Replaces the config with defaults in memory only; nothing here saves it.
        /// </summary>
        public void ResetServerConfig()
        {
            _configMgr.config = new ConfigInfo();
        }

        /// <summary>
        /// Sets one public config property by its exact, case-sensitive name. Only string, bool and
        /// int properties are handled; unknown names and other types are ignored silently. The
        /// change is not saved here.
        /// </summary>
        public void SetServerParam(ServerParam sp)
        {
            System.Reflection.PropertyInfo prop = _configMgr.config.GetType().GetProperty(sp.paramName);
            if (prop != null)
            {
                Type propType = prop.PropertyType;
                Type testType = typeof(string);
                if (propType == testType)
                {
                    prop.SetValue(_configMgr.config, sp.paramValue, null);
                }
                testType = typeof(Boolean);
                if (propType == testType)
                {
                    // Any value other than a case-insensitive "true" gives false. For example,
                    // "True" gives true, and "yes" or "1" give false. paramValue must not be null
                    // for bool properties.
                    bool tmp = (sp.paramValue.ToLower() == "true");
                    prop.SetValue(_configMgr.config, tmp, null);
                }
                testType = typeof(int);
                if (propType == testType)
                {
                    int tmp;
                    // A value that does not parse, such as "12a", leaves the property unchanged.
                    if (Int32.TryParse(sp.paramValue, out tmp))
                    {
                        prop.SetValue(_configMgr.config, tmp, null);
                    }
                }


            }
        }

        /// <summary>
        /// Generate a random string fo a given length.
        /// </summary>
        /// <param name="length">Length of string.</param>
        /// <returns>Random string.</returns>
        private static string RandomString(int length)
        {
            //create a char array of all alphanumeric chars
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            //select the length of the string as 'length'
            lock (_random)
            {
                // Each of the length characters is drawn independently from the 62-character set.
                // At the default length of 12, that gives 62^12 possible tags.
                return new string(Enumerable.Repeat(chars, length).Select(s => s[_random.Next(s.Length)]).ToArray());
            }
        }



		/// <summary>
		/// Returns true if the Application event log holds an MsiInstaller entry from the last 15
		/// seconds whose message contains the fixed product text. The list is sorted newest first,
		/// so found[0] gives the most recent entry for the logged delay.
		/// </summary>
		public static bool IsInstallRunning()
		{
			TimeSpan cutOff = new TimeSpan(0, 0, 15);
			DateTime cutoffTime = DateTime.Now - cutOff;
			bool ok = false;
			using (var eventLog = new EventLog("Application"))
			{
				var found = eventLog.Entries.Cast<EventLogEntry>()
					.Where(entry => entry.TimeGenerated > cutoffTime
						&& entry.Source == "MsiInstaller"
						&& entry.Message.Contains("WebLink PC"))
					.Select(entry => new { entry.TimeGenerated, entry.Message })
					.OrderByDescending(entry => entry.TimeGenerated)
					.ToList();
				if (found.Count > 0)
				{
					TimeSpan delta = DateTime.Now - found[0].TimeGenerated;
					_logger.Info("Installer launched " + delta + " ago");
					ok = true;
				}
			}
			return ok;
		}


		#region IDISPOSABLE
		/// <summary>
		/// Finalizer fallback. Dispose calls GC.SuppressFinalize, so after an explicit Dispose this
		/// does not run. It releases no members: they may be unset or already finalized.
		/// </summary>
		~RaptorServer()
		{
			_logger.Debug("Destructing RaptorServer.");
			Dispose(false);
		}



        /// <summary>
        /// Broadcasts to every socket; the event text becomes "InstallShutdown" when an install was
        /// logged recently, so clients can tell the two cases apart. Nothing is disposed here.
        /// </summary>
        public void Shutdown()
        {
            string info = "Shutdown";
            if (IsInstallRunning()) { info = "InstallShutdown"; }

            _socketController.SendAll(new WebsocketEventData("", info));
        }

		/// <summary>
		/// Frees, releases, or resets unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// With disposing false (the finalizer path), nothing is released. The explicit path
		/// disposes the device list, then unhooks this class's socket handlers before disposing the
		/// socket controller.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposing) return;
			_logger.Debug("Disposing RaptorController.");
            _devices.Dispose();
			_socketController.IncomingMessage -= OnMessageReceived;
			_socketController.SocketConnect -= OnWebsocketConnect;
			_socketController.SocketDisconnect -= OnWebsocketDisconnect;
			_socketController.Dispose();
			GC.SuppressFinalize(this);
		}
		#endregion


		#region Raptor Server Status Functions
		public ServerStatusResponse GetServerStatus()
		{
			ServerStatusResponse retVal = new ServerStatusResponse();
			retVal.ZebraController = _zebraController.ControllerStatus();
			retVal.TaskTrayApp = ProcessHelper.IsTaskTrayProcessRunning();
			retVal.ServerPort = _configMgr.config.ServerPort;
			retVal.ServerRoot = _configMgr.config.Root;
			retVal.TrayAutoLoad = _configMgr.config.LoadTrayApp;
			return retVal;
		}

		#endregion



		#region Exit Mode

		/// <summary>
		/// Saves the config directly through _configMgr, so a save failure throws here and the
		/// device update is skipped. This differs from the private SaveConfig wrapper, which only
		/// logs.
		/// </summary>
		public void SetExitMode(ScannerDefines.ScannerModes mode, string reader_sn = "")
		{
			_configMgr.SaveConfig();
			_devices.SetExitMode(mode, reader_sn);
		}

		/// <summary>
		/// A null or empty serial returns the global exit mode. An unknown serial returns an empty
		/// string.
		/// </summary>
		public string GetExitMode(string reader_sn)
		{
			string mode = "";
			if (string.IsNullOrEmpty(reader_sn))
			{
				mode = _devices.GlobalExitMode.ToString();
				_logger.Debug("Global Exit Mode: " + mode);
			}
			else
			{
				Scanner sc;
				if (_devices.ScannerExists(reader_sn, out sc))
				{
					mode = sc.GetExitMode().ToString();
				}
			}
			return mode;
		}
		#endregion



		#region Zebra Methods
		public void SetADF(string reader_sn, string filepath)
		{
			_zebraController.SetADF(reader_sn, filepath);
		}

		public string SetAttributes(string reader_sn, List<ZebraAttributeValuePair> input, bool persist = true)
		{
			return _zebraController.SetAttributes(reader_sn, input, persist);
		}

		public string SetAttribute(string reader_sn, string attribute, string value, bool persist = true)
		{
			return _zebraController.SetAttribute(reader_sn, attribute, value, persist);
		}

		public List<QueryResponse> QueryAttributes(string[] attributes, string reader_sn, bool nolog = false)
		{
			return _zebraController.QueryAttributes(attributes, reader_sn, nolog);
		}

		public string GetSupportedAttributes(string reader_sn, out Reader response)
		{
			return _zebraController.GetSupportedAttributes(reader_sn, out response);
		}

		public List<UpdateReadersStatus> UpdateFirmware(string[] readers, string filename)
		{
			return _zebraController.UpdateFirmware(readers, filename);
		}

        public UpdateAbortResponse AbortUpdateFirmware(string reader_sn)
        {
            UpdateAbortResponse ret = new UpdateAbortResponse() { message = _zebraController.AbortUpdateFirmware(reader_sn) };
            // status is true only when the abort message equals the text that LookupStatusCode
            // gives for STATUS_OK.
            ret.status = ret.message == ScannerDefines.LookupStatusCode(ScannerDefines.ScannerReturnCodes.STATUS_OK);
            return ret;
        }

		
		public string GetImageList(string reader_sn)
		{
			return _zebraController.GetImageList(reader_sn);
		}

		public bool SetCaptureParameter(string reader_sn, string value)
		{
			return _zebraController.SetCaptureParameter(reader_sn, value);
		}

		public void SetCaptureMode(string reader_sn, bool EnableAutoImageCapture, bool EnableNoRead, bool ClearImages)
		{
			_zebraController.SetCaptureMode(reader_sn, EnableAutoImageCapture, EnableNoRead, ClearImages);
		}

		public bool GetScannerImage(string reader_sn, ImageCaptureType image_type = ImageCaptureType.DecodeImage, int frame_number = 0, bool wait = true)
		{
			return _zebraController.GetScannerImage(reader_sn, image_type, frame_number, wait);
		}





		public int HostSetMode(uint reader_id, ScannerDefines.ScannerModes mode, bool permanent = false)
		{
			// The mode switch is recorded in the cache before the device is looked up, so it is
			// recorded even when the reader is not found.
			_dataCache.AddModeSwitchToCache(reader_id);
			Scanner sc;
			if (_devices.ScannerExists(reader_id, out sc))
			{
				sc.device_state.host_mode_switch = mode;
				// Only while the global exit mode is RAPTOR_BT does the requested host mode also
				// become this scanner's exit mode.
				if (_zebraController.GetGlobalExitMode() == ScannerDefines.ScannerModes.RAPTOR_BT)
				{
					sc.SetExitMode(mode);
				}
				return _zebraController.SetMode(reader_id, mode, permanent);
			}
			return (int)Errors.ErrorCodes.DEVICE_NOT_FOUND;
		}
		/// <summary>
		/// Resolves the serial to the scanner id and delegates, so all three overloads share the
		/// cache and exit-mode handling.
		/// </summary>
		public int HostSetMode(string reader_sn, ScannerDefines.ScannerModes mode, bool permanent = false)
		{
			Scanner sc;
			if (_devices.ScannerExists(reader_sn, out sc))
			{
				return HostSetMode(sc.id, mode, permanent);
			}
			return (int)Errors.ErrorCodes.DEVICE_NOT_FOUND;
		}
		/// <summary>
		/// Same as the serial overload, but resolved by the device's Guid.
		/// </summary>
		public int HostSetMode(Guid reader_guid, ScannerDefines.ScannerModes mode, bool permanent = false)
		{
			Scanner sc;
			if (_devices.ScannerExists(reader_guid, out sc))
			{
				return HostSetMode(sc.id, mode, permanent);
			}
			return (int)Errors.ErrorCodes.DEVICE_NOT_FOUND;
		}
		#endregion



		#region Device Management

		public List<Scanner> FindScannersTopologically()
		{
			return _devices.GetScanners();
		}

		/// <summary>
		/// These three lookups use the _devices indexers keyed by serial, numeric id or Guid.
		/// </summary>
		public Scanner FindScannerBySerialNumber(string reader_sn) { return _devices[reader_sn]; }

		public Scanner FindScannerByID(uint id) { return _devices[id]; }

		public Scanner FindScannerByGuid(Guid guid) { return _devices[guid]; }

		#endregion



		#region Websocket Handling
		public RaptorWebSocketController GetSocketController()
		{
			return _socketController;
		}


		/// <summary>
		/// Treats the cached object as an array, copies it into a byte[] and decodes that as an
		/// image. Returns null when the id is not cached.
		/// </summary>
		public System.Drawing.Image GetCachedImage(uint image_id)
		{
			object o = _dataCache.GetImageFromCache(image_id);
            if (o != null)
            {
                // Convert to a Type Array. Here you are sure that it is this type
                var array = (Array)o;

                // copy from Array to another Type Array
                byte[] buffer = new byte[array.LongLength];
                array.CopyTo(buffer, 0);

                // Create Memory Stream and copy the byte into the Stream
                MemoryStream stream = new MemoryStream();
                stream.Write(buffer, 0, buffer.Length);

                // convert the byte array into a System.Drawing.Image    
                return System.Drawing.Image.FromStream(stream);
            }

            return null;
		}


		public object GetCachedEvent(uint event_id)
		{
			return _dataCache.GetEventFromCache(event_id);
		}
		#endregion


		#region Barcodes
		/// <summary>
		/// Generate a barcode based on the supplied attribute list
		/// </summary>
		public string GenerateBarcode(List<ZebraAttributeValuePair> attributes_to_encode)
		{
			_logger.Info("Generating Barcode.");

            try
            {
                //Convert List<ZebraAttributeValuePair> into pbc
                var pav = new List<ProgrammingAttribute>();
                foreach (var entry in attributes_to_encode)
                {
                    pav.Add(new ProgrammingAttribute()
                    {
                        attrib = _attributes.Find(e => e.ID == entry.ID),
                        Value = entry.Value
                    });
                }
                ProgrammingBarcode pbc = new ProgrammingBarcode(pav);
                return GenerateBarcode(pbc);
            }
            catch (Exception ex)
            {
                _logger.Error("Error Generating Barcode.", ex);
                // On any failure, the exception text is returned where a cache tag is expected.
                return ex.Message;
            }
		}

		/// <summary>
		/// Generates a raw barcode image
		/// </summary>
		/// <returns>Tag used to look up generated barcode</returns>
		public string GenerateBarcode(string encode_string)
		{
			_logger.Info("Generating Barcode.");

            try
            {
                var pbc = new ProgrammingBarcode(encode_string);
                return GenerateBarcode(pbc);
            }
            catch (Exception ex)
            {
                // As in the list overload, the exception text takes the place of the tag, but here
                // it is not logged.
                return ex.Message;
            }
        }


		/// <summary>
		/// Both public overloads end here. The image is cached under a fresh 12-character tag,
		/// which is the value callers later pass to GetGeneratedBarcode.
		/// </summary>
		private string GenerateBarcode(ProgrammingBarcode pbc)
		{
			string encoded = pbc.GetEncodedString();
			_logger.Info("Barcode encoded string: " + encoded);

			//Add barcode to data cache
			string tag = RandomString(RANDOM_TAG_LENGTH);
			var output_image = pbc.GetBarcode();
			_dataCache.AddObjectToCache(tag, output_image);
			return tag;
		}

        /// <summary>
        /// Get a reference to a generated barcode image using the
        /// file_id tag returned from the CreateBarcode front ends.
        /// </summary>
        /// <param name="image_tag">The file_id tag.</param>
		public Image GetGeneratedBarcode(string image_tag)
		{
			// A tag that is not in the cache gives null. A cached object that is not a Bitmap
			// throws InvalidCastException.
			return (Bitmap)_dataCache.GetObjectFromCache(image_tag);
		}
		#endregion



		#region Basic Commands
		/// <summary>
		/// Send the passed in command ot the scanner.
		/// </summary>
		public bool BasicCommand(string reader_sn, ScannerDefines.ZebraCommands cmd)
		{
			return _zebraController.BasicCommand(reader_sn, cmd);
		}

		/// <summary>
		/// Set the prefix or suffix of the scanner.
		/// </summary>
		public string SetAmbles(string reader_sn, List<AmblePair> ambles, int data_format)
		{
			return _zebraController.SetAmbles(reader_sn, ambles, data_format);
		}
		#endregion



        #region WS INTERFACE FUNCTIONS

        /// <summary>
        /// Handle special websocket messages regarding the runview.  Currently this
        /// means the disable/enable the auto image capture based on whether or not the
        /// runview has been opened, or whether it has been closed while it was open.
        /// </summary>
        private bool ProcessRunViewMessage(string[] message, int port)
        {
            //runview comamnds
            //
            // "runview enable/disable basestation_id"  basestation_id is one of the following:
            //
            //  base station serial number
            //  scanner's serial number
            //  scanner's id
            //  scanner's triggerid
            //
            if (message[0] != "runview") { return false; }

            // Returns true for a malformed runview command so the caller stops processing it. For
            // example, "runview enable" has only two words and is consumed with no effect.
            if (message.Length != 3) { return true; }

            // Anything other than a case-insensitive "enable" disables. For example, "ENABLE"
            // enables, and "on" disables.
            bool enable = (message[1].ToLower() == "enable");
            string reader_sn = _devices.GetBaseStationSN(message[2].Trim());

            _logger.Debug("Setting run_view_active on " + reader_sn + " to " + enable.ToString());
            Scanner sc;
            if (_devices.ScannerExists(reader_sn, out sc))
            {
                sc.device_state.run_view_active = enable;
                // The port is stored so that OnWebsocketDisconnect can turn off capture for this
                // scanner when that socket closes. Disabling resets it to 0.
                sc.device_state.run_view_port = enable ? port : 0;
            }
            else
            {
                _logger.Debug("runview request issued on scanner that is not present: reader_sn: " + message[2]);
            }
            return true;
        }

        #endregion



        /// <summary>
        /// A test starts only for a reader that is present. StopAutoImageTest stops and disposes
        /// the test held in _captureTest.
        /// </summary>
        public void StartAutoImageTest(string reader_sn)
        {
            Scanner sc;
            if (_devices.ScannerExists(reader_sn,out sc))
            {
                _captureTest = new ImageCaptureTest(this, reader_sn, _raptorService);
                _captureTest.StartTest();
            }            
        }

        public void StopAutoImageTest()
        {
            // Does nothing when no test is held, and clears the field after disposing.
            if (_captureTest != null)
            {
                _captureTest.StopTest();
                _captureTest.Dispose();
                _captureTest = null;
            }            
        }

        public void DevTestPoint(string message)
        {
            var output = new LaunchPackage();
            _raptorService.SendLaunchPackage(output);
        }

        /// --------------------------------------------------------------------------------
        /// UNIVERSAL WEBSOCKET EVENT HANDLING
        /// --------------------------------------------------------------------------------
        #region EVENT HANDLING
        private void OnMessageReceived(object sender, WebsocketMessageEventArgs e)
        {
            // Null or empty messages get no reply at all.
            if (string.IsNullOrEmpty(e.message)) { return; }

            string output = "";
            char[] delims = { ' ', ',' };
            // Spaces and commas both split, and adjacent delimiters leave empty entries: "zget, 1"
            // becomes ["zget", "", "1"]. Only the first word is lowercased.
            var command_struct = e.message.Split(delims);
            command_struct[0] = command_struct[0].ToLower();

            //look for runview requests
            if (ProcessRunViewMessage(command_struct, e.port)) { return; }

            //Handle a series of generic command options that will turn international
            //if further action is required.
            output = _zebraController.HandleMessageReceived(command_struct, e.port);
            // An empty string from the controller's handler means it did not claim the message.
            // Any other text is sent back as is.
            if (output == "") //Keep parsing the message if the response isn't terminal.
            {
                switch (command_struct[0])
                {
                    case "connect":
                        {
                            break;
                        }
                    case "disconnect":
                        {
                            break;
                        }
                    default:
                        {
                            // A command starting with 'z' after lowercasing, such as "Zfoo", goes
                            // to ZCommand. "connect" and "disconnect" fall through with an empty
                            // reply.
                            if (command_struct[0].Length > 0 && command_struct[0][0] == 'z') { output = _zebraController.ZCommand(command_struct); }
                            break;
                        }

                }   //end switch
            }

            // The reply is sent even when output is empty.
            _socketController.Send(output, e.port);
        }

		private void OnWebsocketConnect(object sender, WebsocketConnectionEventAgs e)
		{
			// Each new connection is told at once whether the scanner driver layer initialized.
			string msg = "Server Status: " + (_zebraController.IsCoreScannerInitialized ? "OK" : "No Driver");
			_socketController.Send(msg, e.port);
		}


		private void OnWebsocketDisconnect(object sender, WebsocketConnectionEventAgs e)
		{
			// When a socket closes, auto image capture is turned off on every scanner whose
			// runview port matches that socket and whose capture is on. Each failure is logged, so
			// the remaining scanners are still checked.
			foreach(Scanner sc in _devices)
			{
				if (e.port == sc.device_state.run_view_port && sc.device_state.auto_image_capture)
				{
					try
					{
						SetCaptureMode(sc.serialnumber, false, false, false);
					}
					catch (Exception ex)
					{
						_logger.Error("Exception calling SetCaptureMode", ex);
					}
				}
			}
		}
		#endregion

    }		// end class RaptorServer



    /// <summary>
    /// Each of these holds information about a single instance of a raptor connection
    /// to a device.  Everything has a unique ID here in the raptor server, but not
    /// necessarily in the core scanner.  We need to account for multiple connections
    /// to the same scanner.
    /// </summary>
    class RaptorDevice
    {
        public RaptorDevice()
        {

        }
    }

    /// --------------------------------------------------------------------------------
    /// BASIC CAPTURE REQUESTS
    /// --------------------------------------------------------------------------------

    public class BasicRequest { public string reader_sn; }
    public class ImageRequest { public string reader_sn; public int frame; }


    /// --------------------------------------------------------------------------------
    /// UPDATE REQUESTS
    /// --------------------------------------------------------------------------------
    public class UpdateRequest { public string url; }

    public class FileUploadResponse { public string Identifier { get; set; } }

    public class FileUploadResult
    {
        public string Identifier { get; set; }
    }
    /// --------------------------------------------------------------------------------
    /// ATTRIBUTE GET/SET
    /// --------------------------------------------------------------------------------
    public class SetGetAttributeRequest
    {
        public string reader_sn { get; set; }
        public string setting { get; set; }
        public string value { get; set; }
        public string option { get; set; }
    }

    public class SetAttributeBatchRequest
    {
        public string reader_sn { get; set; }
        public List<ZebraAttributeValuePair> attributes { get; set; }
    }

	public class UpdateReadersRequest
	{
		public string[] readers { get; set; }
	}

	public class UpdateReadersStatus
	{
		public UpdateReadersStatus(string sn, bool stat)
		{
			reader_sn = sn;
			status = stat;
		}
		public string reader_sn { get; set; }
		public bool status { get; set; }
	}

    public class UpdateAbortResponse
    {
        public bool status;
        public string message;
    }
    /// --------------------------------------------------------------------------------
    /// HOST ONLY MODE SWITCH
    /// --------------------------------------------------------------------------------
    public class SetModeRequest
    {
        public string reader_sn { get; set; }
        public int reader_id { get; set; }
        public Guid reader_guid { get; set; }
        public string mode { get; set; }

    }

    public class GetModeResponse
    {
        public string mode { get; set; }
    }


    /// --------------------------------------------------------------------------------
    /// AMBLE
    /// --------------------------------------------------------------------------------
    public class AmbleRequest
    {
        public string reader_sn { get; set; }
        public AmbleTypes amble { get; set; }
        public int keyid { get; set; }
    }
	public class AmblePair
	{
		public AmbleTypes amble { get; set; }
		public int keyid { get; set; }
	}
    public class SetAmblesRequest
    {
        public string reader_sn { get; set; }
        public int DataFormat { get; set; }
		public List<AmblePair> ambles { get; set; }
    }


    /// --------------------------------------------------------------------------------
    /// AUTO IMAGE CAPTURE
    /// --------------------------------------------------------------------------------
    public class CaptureModeRequest
    {
        public string reader_sn { get; set; }
        public bool capturemode { get; set; }
        public bool noread { get; set; }
        public bool clearimages { get; set; }
    }


	/// --------------------------------------------------------------------------------
	/// PROGRAMMING CODE
	/// --------------------------------------------------------------------------------
	[Serializable]
	public class ProgrammingCodeRequest
	{
		public string code { get; set; }
        public List<ZebraAttributeValuePair> attributes { get; set; }
	}

    public class SetCaptureParameterRequest
    {
        public string reader_sn;
        public string value;
    }

    public class BasicCommandRequest
    {
        public string reader_sn;
        public string command;
    }

    /// --------------------------------------------------------------------------------
    /// COLLECTIONS
    /// --------------------------------------------------------------------------------
    public struct Reader
    {
        public string serial_number;
        public List<string> supported;
        public Dictionary<string, string> current;

        /// <summary>
        /// A default(Reader) has null collections; this constructor is what gives supported and
        /// current empty instances.
        /// </summary>
        public Reader(string serial_number)
        {
            this.serial_number = serial_number;
            this.supported = new List<string>();
            this.current = new Dictionary<string, string>();
        }
    }
}
