/*
 * Holds three separate service pieces. WebService checks a remote XML feed for a newer WebLinkPC
 * server version, downloads the update zip to the temp folder, extracts it and hands the installer
 * to the service as a launch package. It reports each stage to every websocket client as an
 * UpdateWebLinkPCEvent message. ReaderSentinel turns forced SNAPI mode off a set delay after all
 * websockets disconnect, unless an enablesnapi message arrives first. ImageCaptureTest repeatedly
 * pulls a reader's trigger on a background task and logs whether an image event followed each
 * pull.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Nancy;
using RaptorCommon;

namespace RaptorService
{
    public class WebService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ConfigManager _configMgr { get; set; }
        /// <summary>
        /// The field is static and every constructor reassigns it, so all instances send through
        /// the controller fetched most recently.
        /// </summary>
        private static RaptorWebSocketController _socketController { get; set; }
        /// <summary>
        /// These progress fields are updated from the WebClient progress callbacks and decide which
        /// percentages get broadcast.
        /// </summary>
        private int downloadProgress { get; set; }
        private int previousDownloadProgressValue { get; set; }
        private bool downloadStart { get; set; }
        /// <summary>
        /// These fields carry the download and extraction locations from UnzipFile to ExecuteFile.
        /// </summary>
        private string zipFile { get; set; }
        private string filePath { get; set; }
        private string responseLocation { get; set; }
        private string ProgramName { get; set; }

        private static class DownloadConfigs
        {
            public const string ZipFileName = "WebLinkPCUpdate.zip";
            public const string UpdateNotAvailable = "Update not available";
            public const string CouldNotGetUpdateDetails = "Could not check for update";
            public const string WebServer = "WebServer";
            public const string WebLinkPCServerExe = "WebLinkPCServer.exe";
            public const string FailedToGetUpdateDetails = "Update failed.";
            public const string InstallerFile = "Installer";
            public const string InstallerFileExtension = ".exe";
            public const string ResponseFile = "Response";
            public const string ResponseFileExtension = ".iss";
        }

        private static class DownloadSrcEvents
        {
            public const string UpdateWebLinkPC = "UpdateWebLinkPCEvent";
        }
        private static class DownloadStatus
        {
            public const string DownloadStart = "Download Start";
            public const string Downloading = "Downloading";
            public const string DownloadComplete = "Download Complete";
            public const string DownloadCanceled = "Download Canceled";
            public const string DownloadFailed = "Download Failed";
            public const string UnzippingFile = "Unzipping File";
            public const string ExecutingFile = "Executing File";
            public const string DeclinedInstallation = "Declined Installation";
        }

        public WebService()
        {
            _configMgr = new ConfigManager();
            _configMgr.LoadConfig();
            // The zip is downloaded to the same fixed temp path every time.
            zipFile = Path.GetTempPath() + DownloadConfigs.ZipFileName;
            _socketController = RaptorService.GetController().GetSocketController();
        }

        public string[] CheckForWebLinkPCUpdate()
        {
            var isAvailable = false;
            FileVersionInfo fileVersionInfo = null;
            // The result takes one of four shapes. It is {CouldNotGetUpdateDetails} when the local
            // exe version can't be read, and {current, new} when the feed version is newer. It is
            // {UpdateNotAvailable, "current", current} when the feed version is not newer, and
            // {UpdateNotAvailable, error message} when the feed can't be fetched or parsed.
            var result = new string[] { DownloadConfigs.UpdateNotAvailable };
            Version currentVersion, updatedVersion;
            XmlDocument currentXmlDoc;
            string responseString = string.Empty;
           
            try
            {
                // The installed version is read from WebServer\WebLinkPCServer.exe under the
                // product folder.
                fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(RaptorCommon.ConfigManager.GetProductFilePath(),
                        DownloadConfigs.WebServer,
                    DownloadConfigs.WebLinkPCServerExe));
            }
            catch (Exception ioexp)
            {
                _logger.Error("CheckForWebLinkPCUpdate failed: " + ioexp.Message);
                return new string[] { DownloadConfigs.CouldNotGetUpdateDetails };
            }

            currentVersion = new Version(fileVersionInfo.ProductVersion);
            updatedVersion = currentVersion;

            if (GetUpdateFile(out currentXmlDoc, out responseString))
            {
                XmlNodeList node = currentXmlDoc.GetElementsByTagName("Version");
                if (node != null && node.Count > 0)
                {
                    // Only the first Version element counts; if there is none, isAvailable stays
                    // false and the not-newer result is returned.
                    updatedVersion = new Version(node[0].InnerText);
                    isAvailable = CompareAppVersions(currentVersion, updatedVersion);
                }
                if (isAvailable)
                {
                    XmlNodeList urlNode = currentXmlDoc.GetElementsByTagName("UpdateURL");
                    if (urlNode != null)
                    {
                        string updateURL = urlNode[0].InnerText.Replace("\r\n", string.Empty);
                        // The feed's UpdateURL is saved to config with line breaks removed,
                        // because UpdateWebLinkPC later downloads from config.UpdateURL.
                        _configMgr.config.UpdateURL = updateURL;
                        _configMgr.SaveConfig();

                        result = new string[] { currentVersion.ToString(), updatedVersion.ToString() };
                    }
                }
                else
                {
                    responseString = "current";
                    result = new string[] { DownloadConfigs.UpdateNotAvailable, responseString, currentVersion.ToString() };
                }
            }
            else
            {
                result = new string[] { DownloadConfigs.UpdateNotAvailable, responseString };
            }

            return result;
        }

        public string[] GetUpdateWebLinkPCDetails()
        {
            string message = string.Empty;
            string[] updateresult = new string[] { DownloadConfigs.FailedToGetUpdateDetails };           

            // Uses the same feed and version comparison as CheckForWebLinkPCUpdate, but a newer
            // version returns the installed version together with the release notes, with line
            // breaks removed.
            if (GetUpdateFile(out XmlDocument currentXmlDoc, out string errorMsg))
            {
                XmlNodeList versionNode = currentXmlDoc.GetElementsByTagName("Version");
                XmlNodeList notesNode = currentXmlDoc.GetElementsByTagName("ReleaseNotes");
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(
                RaptorCommon.ConfigManager.GetProductFilePath(), 
                DownloadConfigs.WebServer, 
                DownloadConfigs.WebLinkPCServerExe));
                var currentVersion = new Version(fileVersionInfo.ProductVersion);
                var updatedVersion = new Version(versionNode[0].InnerText);
                bool isAvailable = CompareAppVersions(currentVersion, updatedVersion);

                if (!isAvailable)
                {
                    updateresult = new string[] { DownloadConfigs.FailedToGetUpdateDetails, errorMsg };
                }
                else
                {
                    message = notesNode[0].InnerText.Replace("\r\n", string.Empty);
                    updateresult = new string[] { currentVersion.ToString(), message };
                }
            }
            else
            {
                updateresult = new string[] { DownloadConfigs.FailedToGetUpdateDetails, errorMsg };
            }

            return updateresult;
        }

        /// <summary>
        /// Fetches the feed with a synchronous GET and parses it. Any network or XML error is
        /// logged, returned in status and reported as false, which leaves xmlDoc empty.
        /// </summary>
        public bool GetUpdateFile(out XmlDocument xmlDoc, out String status)
        {
            String result = "";
            xmlDoc = new XmlDocument();
            status = "";
            try
            {
                string updateURL = _configMgr.GetUpdateURL();
                _logger.Debug("Update URL: " + updateURL);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(updateURL);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.Stream stream = response.GetResponseStream())
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }

                xmlDoc.LoadXml(result);
            }
            catch (Exception ioexp)
            {
                _logger.Error("GetUpdateWebLinkPCDetails failed: " + ioexp.Message);
                status = ioexp.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares component by component, so 1.9.0 against 1.10.0 counts as an update even though
        /// the strings sort the other way; equal or older versions return false.
        /// </summary>
        public static bool CompareAppVersions(Version currentVersion, Version updatedVersion)
        {
            bool isAvailable = false;
            if (currentVersion.CompareTo(updatedVersion) < 0)
                isAvailable = true;

            return isAvailable;
        }

		public async Task UpdateWebLinkPC()
        {
            // The Uri is built outside the try, so a missing or malformed config.UpdateURL reaches
            // the caller instead of being logged.
            Uri updateUrl = new Uri(_configMgr.config.UpdateURL);
            try
            {
				// Only the start of the download runs on the pool thread; progress, completion,
				// unzip and install all follow from WebClient events.
				await Task.Run(() =>
                {
                    DownloadFile(updateUrl, zipFile);
                });
            }
            catch (Exception ioexp)
            {
                _logger.Error("UpdateWebLinkPC failed: " + ioexp.Message);
            }
        }

        private void DownloadFile(Uri updateUrl, string zipFile)
        {
            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCompleted);
                client.DownloadFileAsync(updateUrl, zipFile);
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            downloadProgress = e.ProgressPercentage;

            SendDownloadProgress(downloadProgress);
        }

        /// <summary>
        /// Only even percentages that differ from the last one sent are broadcast, so 1, 2, 2, 3, 4
        /// sends just 2 and 4. The first time 10 is reached it goes out as Download Start instead
        /// of Downloading.
        /// </summary>
        private void SendDownloadProgress(int downloadProgress)
        {
            WebsocketEventData socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.Downloading);

            if (downloadProgress % 2 == 0 && downloadProgress != previousDownloadProgressValue)                
            {
                if (downloadStart == false && downloadProgress == 10)
                {
                    downloadStart = true;
                    socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.DownloadStart);
                }
                previousDownloadProgressValue = downloadProgress;
                _socketController.SendAll(socketData);
            }
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Progress is reset to 0, so every outcome message carries "0".
            downloadProgress = 0;
            WebsocketEventData socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.DownloadComplete);
            // Cancellation is checked before Error and returns without unzipping.
            if (e.Cancelled)
            {
                socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.DownloadCanceled);
                _socketController.SendAll(socketData);
                _logger.Info("DownloadFile canceled: " + e.Cancelled.ToString());
                return;
            }

            if (e.Error != null)
            {
                socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.DownloadFailed);
                _socketController.SendAll(socketData);
                _logger.Error("DownloadFile failed: " + e.Error);
            }
            else
            {
                // Completion is announced before extraction starts, and ExecuteFile runs only if
                // UnzipFile succeeded.
                _socketController.SendAll(socketData);
                if (UnzipFile())
                    ExecuteFile();
            }
        }

        private bool UnzipFile()
        {
            WebsocketEventData socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, downloadProgress.ToString(), DownloadStatus.UnzippingFile);
            _socketController.SendAll(socketData);

            // Entry names are looked up before extraction so the target paths can be cleared
            // first, because ZipFile.ExtractToDirectory does not overwrite existing files.
            ProgramName = GetZipContents(DownloadConfigs.InstallerFile);
            filePath = Path.GetTempPath();
            string resultFile = filePath + ProgramName;
            responseLocation = Path.GetTempPath() + GetZipContents(DownloadConfigs.ResponseFile);
            _logger.Info("File path of installer: " + resultFile);
            _logger.Info("File path of response: " + responseLocation);

            try
            {
                if (File.Exists(resultFile))
                {
                    _logger.Info("Deleting file: " + resultFile);
                    File.Delete(resultFile);
                }

                if (File.Exists(responseLocation))
                {
                    _logger.Info("Deleting file: " + responseLocation);
                    File.Delete(responseLocation);
                }

                _logger.Info("Extracting installer to destination: " + resultFile);
                _logger.Info("Extracting response to destination: " + responseLocation);
                // The whole archive is extracted into the temp folder, not just the two entries
                // located above.
                ZipFile.ExtractToDirectory(zipFile, filePath);
            }
            catch (Exception ioexp)
            {
                _logger.Error("UnzipFile failed: " + ioexp.Message);
                return false;
            }
            return true;
        }

        private string GetZipContents(String file)
        {
            string extractedFile = "";
            try
            {
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The last entry with a matching extension wins. An empty string is
                        // returned when nothing matches or the archive can't be opened.
                        if (file == DownloadConfigs.ResponseFile && Path.GetExtension(entry.FullName) == DownloadConfigs.ResponseFileExtension)
                        {
                            extractedFile = entry.FullName;
                        }

                        if (file == DownloadConfigs.InstallerFile && Path.GetExtension(entry.FullName) == DownloadConfigs.InstallerFileExtension)
                        {
                            extractedFile = entry.FullName;
                        }
                    }
                }
            }
            catch (Exception ioexp)
            {
                _logger.Error("GetZipContents failed: " + ioexp.Message);
            }
            return extractedFile;
        }

        /// <summary>
        /// Being async void, this can't be awaited by its caller, so its failures are handled by
        /// the catch below.
        /// </summary>
        private async void ExecuteFile()
        {            
            try
            {
                LaunchPackage package = new LaunchPackage();
                package.WorkingDirectory = filePath;
                package.ProgramDirectory = filePath;
                package.Arguments = _configMgr.config.SilentInstallArgs;
                package.ProgramName = ProgramName;
                package.PackageType = LaunchPackage.PackageTypes.UpdateInstall;

                _logger.Info("Sending with this file path " + filePath);
                // Sending runs on a pool thread, and awaiting it brings any exception back into
                // the catch, which tells clients Declined Installation.
                await Task.Run(() =>
                {
                    RaptorService.GetInstance().SendLaunchPackage(package);
                });
            }
            catch (Exception exc)
            {
                WebsocketEventData socketData = new WebsocketEventData(DownloadSrcEvents.UpdateWebLinkPC, "", DownloadStatus.DeclinedInstallation);
                _socketController.SendAll(socketData);
                _logger.Error("Problem sending launch package to TaskTrayApp: " + exc.Message);
            }
        }
    }

    public class ReaderSentinel : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private IDeviceController controller;
        private IWebSocketSender websocket_sender;
        private System.Threading.Tasks.Task reset_reader;
        private ConfigInfo info;
        /// <summary>
        /// The lock guards _resetFlag between the delayed reset task and enablesnapi handling.
        /// </summary>
        private Object _resetLock;
        private bool _resetFlag;

        public ReaderSentinel(IDeviceController controller, ConfigInfo info, IWebSocketSender websocket_sender)
        {
            this.controller = controller;
            this.websocket_sender = websocket_sender;
            this.info = info;
            _resetFlag = false;
            _resetLock = new Object();
        }

        public void OnAllSocketsDisconnected(object sender, EventArgs e)
        {
            log.Info("Handling all sockets disconnected event.");

            // The flag is raised even when ForceSNAPIOnConnect is off; in that case the next
            // enablesnapi only clears it.
            _resetFlag = true;
            if (info.ForceSNAPIOnConnect == true)
            {
                // After waiting ResetDelay, the task turns forced SNAPI off only if no enablesnapi
                // message has cleared the flag in the meantime, so a reconnect within the delay
                // keeps SNAPI on.
                reset_reader = Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(info.ResetDelay);
                    lock (_resetLock)
                    {
                        if (_resetFlag == true)
                        {
                            _resetFlag = false;
                            if (info.ForceSNAPIOnConnect)
                            {
                                this.controller.ForceSNAPI(false);
                            }
                        }
                    }
                });
            }
        }

        private Boolean ProcessEnableSNAPIMessage(string[] message)
        {
            if (message[0] != "enablesnapi")
            {
                return false;
            }

            log.Info("Handling enablesnapi message received.");
            lock (_resetLock)
            {
                // A pending reset is cancelled rather than forcing SNAPI again, since it is still
                // on. With no reset pending, SNAPI is forced on when configured.
                if (_resetFlag == true)
                {
                    _resetFlag = false;
                }
                else if (info.ForceSNAPIOnConnect)
                {
                    this.controller.ForceSNAPI(true);
                }
            }

            return true;
        }

        public void OnMessageReceived(object sender, WebsocketMessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.message))
            {
                return;
            }

            // Messages are split on spaces and commas and only the first token is lowercased, so
            // "EnableSNAPI,x" matches. The reply goes back to the sending port.
            char[] stringSplitters = { ' ', ',' };
            string[] tokens = e.message.Split(stringSplitters);
            tokens[0] = tokens[0].ToLower();
            if (ProcessEnableSNAPIMessage(tokens))
            {
                this.websocket_sender.Send("enablesnapi handled", e.port);
            }
        }

        public void Dispose()
        {
            // Task.Dispose throws for a task that has not completed, so only a finished reset task
            // is disposed.
            if (this.reset_reader != null && this.reset_reader.IsCompleted)
            {
                this.reset_reader.Dispose();
            }
        }
    }
    public  class ImageCaptureTest : CoreZebraController, IDisposable
    {
        private RaptorServer _server;
        private string _reader_sn;

        /// <summary>
        /// test_state drives the loop in Test, while the two AutoResetEvents are set by scanner
        /// callbacks and consumed by the waits in Test.
        /// </summary>
        Task test_task;
        CancellationTokenSource source;
        bool test_started;
        TestStates test_state;
        AutoResetEvent barcode_event_flag;
        AutoResetEvent image_event_flag;

        enum TestStates
        {
            TriggerCapture = 0,
            WaitForBarcodeEvent,
            WaitForImageEvent,
        }

        public ImageCaptureTest(RaptorServer server, string reader_sn, IRaptorService service)
            : base(service)
        {
            _server = server;
            _reader_sn = reader_sn;
            barcode_event_flag = new AutoResetEvent(false);
            image_event_flag = new AutoResetEvent(false);
            // Handlers are attached only when the base controller provided _coreScanner; Dispose
            // detaches them and releases both events.
            if (_coreScanner != null)
            {
                _coreScanner.BarcodeEvent += OnBarcodeEvent;
                _coreScanner.ImageEvent += OnImageEvent;
            }
        }

        public void Dispose()
        {
            if (_coreScanner != null)
            {
                _coreScanner.BarcodeEvent -= OnBarcodeEvent;
                _coreScanner.ImageEvent -= OnImageEvent;
            }
            barcode_event_flag.Dispose();
            image_event_flag.Dispose();
        }

        public void StartTest()
        {
            // A second call while a test is running is ignored, and each new run always starts at
            // TriggerCapture.
            if(test_started)
            {
                return;
            }

            test_started = true;
            source = new CancellationTokenSource();
            test_state = TestStates.TriggerCapture;
            test_task = Task.Run(() => Test(source.Token), source.Token);
        }
  
        private void Test(CancellationToken token)
        {
            // The three results start true and each step overwrites only its own, so all three are
            // false only after a trigger, a barcode wait and an image wait have all failed in a
            // row.
            bool trigger_sent = true;
            bool barcode_event_received = true;
            bool image_event_received = true;
            int  retry_count = 0;
            int  trigger_count = 0;
            string log_message = "";

            this._server.SetCaptureMode(_reader_sn, true, true, false);

            // Each pass is one step: pull the trigger, wait up to 15 s for a barcode, wait up to
            // 20 s for an image, then log and pause 1 s before the next pull.
            do
            {
                switch (test_state)
                {
                    case TestStates.TriggerCapture:
                        trigger_count++;
                        trigger_sent = this._server.BasicCommand(_reader_sn, ScannerDefines.ZebraCommands.PULL_TRIGGER);
                        test_state = TestStates.WaitForBarcodeEvent;
                        break;

                    case TestStates.WaitForBarcodeEvent:
                        barcode_event_received = this.barcode_event_flag.WaitOne(TimeSpan.FromSeconds(15));
                        test_state = TestStates.WaitForImageEvent;
                        break;

                    case TestStates.WaitForImageEvent:
                        image_event_received = this.image_event_flag.WaitOne(TimeSpan.FromSeconds(20));
                        test_state = TestStates.TriggerCapture;
                        // Only the image step writes a log line: local time, a tab, then captured
                        // or missed.
                        log_message = $"{System.DateTime.Now.ToString()}\t{(image_event_received ? "captured" : "missed")}";
                        System.Threading.Thread.Sleep(1000);
                        break;
                }

                if (log_message != "")
                {
                    // The log file is opened in append mode for each line and closed straight
                    // away.
                    using (StreamWriter outputFile = new StreamWriter(Path.Combine(RaptorCommon.ConfigManager.GetProductFilePath(), "image_test.log"), true))
                    {
                        outputFile.WriteLine(log_message);
                    }
                    log_message = "";
                }

                // Cancellation is seen only between steps, so it can lag by up to a full wait;
                // throwing here ends the task as canceled.
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                // retry_count counts consecutive steps, not cycles, in which all three results are
                // false; the loop ends after the eleventh such step.
                if (trigger_sent == false && barcode_event_received == false && image_event_received == false)
                {
                    retry_count++;
                }
                else
                {
                    retry_count = 0;
                }
            }
            while (retry_count <= 10);
        }

        public void StopTest()
        {
            if(test_started == false)
            {
                return;
            }

            test_started = false;
            try
            {
                // Wait rethrows the cancellation as an AggregateException, which the empty catch
                // swallows. The call may block until the wait in progress finishes.
                source?.Cancel();
                test_task?.Wait();
            }
            catch (Exception) { }
            finally
            {
                source?.Dispose();
            }
        }

        /// <summary>
        /// An AutoResetEvent stays set until the next wait, so an event that arrives before Test
        /// begins waiting is not lost; events outside a running test are ignored.
        /// </summary>
        private void OnImageEvent(short eventType, Int32 size, short imageFormat, ref object sfImageData, ref String pScannerData)
        {
            if (this.test_started == true)
            {
                this.image_event_flag.Set();
            }
        }

        private void OnBarcodeEvent(short eventType, ref string pscanData)
        {
            if (this.test_started == true)
            {
                this.barcode_event_flag.Set();
            }
        }
    }
}
