using System;
using Nancy;
using Nancy.ModelBinding;
using RaptorCommon;
using System.Collections.Generic;
using Newtonsoft.Json;
using Nancy.Bootstrapper;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using log4net;
using System.Threading.Tasks;

namespace RaptorService
{

    public class RaptorHost : NancyModule, IApplicationStartup
    {
        private Dictionary<string, IDeviceServer> controllers;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ConfigManager config;
        private static object CaptureModeLock = new object();

        public RaptorHost(ConfigManager mgr)
        {
            // Map API version to controller.  API version 1 maps to ZebraController
            controllers = new Dictionary<string, IDeviceServer>();
            controllers["1"] = RaptorService.GetController();

            config = mgr;
            DefinePaths(mgr);
        }

        ~RaptorHost()
        {
        }

        public void Initialize(IPipelines pipelines)
        {
            // Before hook
            pipelines.BeforeRequest.AddItemToStartOfPipeline((ctx) =>
            {

                string path = ctx.Request.Path;

                // Validate the POST header.  Enforce for only those paths not allowed for normal web browsing access
                if (path != "/" &&
                    !path.StartsWith("/api/v1/") &&
                    path.IndexOf("WebLink", StringComparison.OrdinalIgnoreCase) < 0 &&
                    !ValidateHeader(ctx.Request.Headers))
                {
                    return HttpStatusCode.NotFound;
                }
                return null;
            });

            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                ctx.Response.WithHeader("Access-Control-Allow-Origin", "*");
            });

            pipelines.OnError += (ctx, ex) =>
            {
                _logger.Error("Exception handling request: " + ctx.Request.Url + ".  Exception message: " + ex.Message);
                return Response.AsText(ex.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            };
        }

        public IDeviceServer GetController()
        {
            // api-version header included in the request?  If so, use it to retrieve the appropriate controller
            var apiversion = Request.Headers["api-version"];
            string version = "1";  // If no api-version specified, default to version 1.
            foreach (var ver in apiversion)
            {
                version = ver;
            }

            if (!controllers.ContainsKey(version))
                version = "1"; // Explicit api-version not recognized, default to version 1
            return controllers[version];
        }

        void DefinePaths(ConfigManager mgr)
        {
            Get["/"] = x =>
            {
                return View["web/index.html"].WithHeader("Expires", DateTime.Now.ToString("R"));
            };

            Get["/WebLink"] = x =>
            {
                return View["web/WebLink/index.html"];
            };

            Get["/test"] = _ =>
            {
                var request = new
                {
                    Headers = Request.Headers,
                    Query = Request.Query,
                    Form = Request.Form,
                    Method = Request.Method,
                    Url = Request.Url,
                    Path = Request.Path,
                };

                return Response.AsJson(request, HttpStatusCode.OK);
            };

            // Scanner / Mode topology
            Get["/api/v1/readers"] = V1GetTopology;
            Get["/api/readers"] = V1GetTopology;
            Get["/api/v1/topology"] = V1GetTopology;
            Get["api/topology"] = V1GetTopology;

            Get["/api/v1/serverconfig"] = V1GetServerConfig;
            Get["/api/serverconfig"] = V1GetServerConfig;

            Put["/api/v1/setserverparam"] = V1SetServerParam;
            Put["/api/setserverparam"] = V1SetServerParam;

            Put["/api/v1/resetserverconfig"] = V1ResetServerConfig;
            Put["/api/resetserverconfig"] = V1ResetServerConfig;

            // Reader information 
            Get["/api/v1/reader/{reader_sn:serialnumber}"] = V1GetReaderDetails;
            Get["/api/reader/{reader_sn:serialnumber}"] = V1GetReaderDetails;

            // Image capture
            Get["/api/v1/reader/{reader_sn:serialnumber}/image"] = V1CaptureImage;
            Get["/api/reader/{reader_sn:serialnumber}/image"] = V1CaptureImage;

            // No Read image capture
            Get["/api/v1/nextnoreadimage/{reader_sn:serialnumber}"] = V1GetNextNoReadImage;
            Get["/api/nextnoreadimage/{reader_sn:serialnumber}"] = V1GetNextNoReadImage;

            // Download image file by image ID number
            Get["/api/v1/Image/{ImageID:int}.{ImageType}"] = V1DownloadImage;
            Get["/api/Image/{ImageID:int}.{ImageType}"] = V1DownloadImage;

            // Events
            Get["/api/v1/event/{eventid:int}"] = V1GetEvent;
            Get["/api/event/{eventid:int}"] = V1GetEvent;

            // Set Amble 
            Put["/api/v1/setambles"] = V1SetAmbles;
            Put["/api/setambles"] = V1SetAmbles;

            // Set ADF
            Put["/api/v1/setadf/{reader_sn:serialnumber}"] = V1SetADF;
            Put["/api/setadf/{reader_sn:serialnumber}"] = V1SetADF;

            Post["/api/v1/upload"] = V1UploadFile;
            Post["/api/upload"] = V1UploadFile;

            // Set and Get Attributes
            Put["/api/v1/setting/{reader_sn:serialnumber}"] = V1SetAttribute;
            Put["/api/setting/{reader_sn:serialnumber}"] = V1SetAttribute;

            Put["/api/v1/setbatch"] = V1SetAttributesBatch;
            Put["/api/setbatch"] = V1SetAttributesBatch;

            // Mode (single scanner)
            Put["/api/v1/mode/{reader_guid:guid}"] = V1SetMode;
            Put["/api/mode/{reader_guid:guid}"] = V1SetMode;

            Put["/api/v1/mode/{reader_id:max(999)}"] = V1SetMode;
            Put["/api/mode/{reader_id:max(999)}"] = V1SetMode;

            // Exit mode(set mode after a read)
            Put["/api/v1/exitmode/{reader_sn:serialnumber}/{mode}"] = V1PutExitMode;
            Put["/api/exitmode/{reader_sn:serialnumber}/{mode}"] = V1PutExitMode;

            // WebLink Utility Update
            Get["/api/v1/weblinkpcupdatecheck"] = V1CheckForWebLinkPCUpdate;
            Get["/api/weblinkpcupdatecheck"] = V1CheckForWebLinkPCUpdate;

            Get["/api/v1/weblinkpcupdate"] = V1WebLinkPCUpdate;
            Get["/api/weblinkpcupdate"] = V1WebLinkPCUpdate;

            // General utilities
            Get["/api/v1/checkserverstatus"] = V1CheckServerStatus;
            Get["/api/checkserverstatus"] = V1CheckServerStatus;

            Put["/api/v1/traycommand"] = V1TrayCommand;
            Put["/api/traycommand"] = V1TrayCommand;

            Get["/api/v1/getupdatedetails"] = V1GetWebLinkPCUpdateDetails;
            Get["/api/getupdatedetails"] = V1GetWebLinkPCUpdateDetails;

            // Exit mode to apply to all readers
            Put["/api/v1/exitmode/{mode}"] = V1PutExitMode;
            Put["/api/exitmode/{mode}"] = V1PutExitMode;

            Get["/api/v1/exitmode"] = V1GetExitMode;
            Get["/api/exitmode"] = V1GetExitMode;

            // Mode (single scanner)
            Put["/api/v1/mode/{reader_sn:serialnumber}"] = V1SetMode;
            Put["/api/mode/{reader_sn:serialnumber}"] = V1SetMode;

            // Get attribute
            Get["/api/v1/setting/{option?}/{reader_sn:serialnumber}"] = V1GetAttribute;
            Get["/api/setting/{option?}/{reader_sn:serialnumber}"] = V1GetAttribute;

            // Get initial settings (i.e supported parameters
            Get["/api/v1/init/{reader_sn:serialnumber}"] = V1InitAttributes;
            Get["/api/init/{reader_sn:serialnumber}"] = V1InitAttributes;

            // Get Image list
            Get["/api/v1/imagelist/{reader_sn:serialnumber}"] = V1GetImageList;
            Get["/api/imagelist/{reader_sn:serialnumber}"] = V1GetImageList;

            // Capture modes
            Put["/api/v1/capturemode/{reader_sn:serialnumber}"] = V1SetCaptureMode;
            Put["/api/capturemode/{reader_sn:serialnumber}"] = V1SetCaptureMode;

            Put["/api/v1/setcaptureparameter/{reader_sn:serialnumber}/{value:int}"] = V1SetCaptureParameter;
            Put["/api/setcaptureparameter/{reader_sn:serialnumber}/{value:int}"] = V1SetCaptureParameter;

            // Firmware update and device update
            Post["/api/v1/updatereaders"] = V1UpdateReaders;
            Post["/api/updatereaders"] = V1UpdateReaders;

            // Update to factory release firmware
            Post["/api/v1/updaterelease"] = V1UpdateToRelease;
            Post["/api/updaterelease"] = V1UpdateToRelease;

            // Pause/Abort a firmware update
            Put["/api/v1/abortupdate/{reader_sn:serialnumber}"] = V1AbortUpdate;
            Put["/api/abortupdate/{reader_sn:serialnumber}"] = V1AbortUpdate;

            // Send Basic (setup) command to reader via serial (i.e. decode symbology or reset to factory defaults.)
            Put["/api/v1/basiccommand/{reader_sn:serialnumber}"] = V1BasicCommand;
            Put["/api/basiccommand/{reader_sn:serialnumber}"] = V1BasicCommand;

            // Barcode generation
            Put["/api/v1/bc"] = V1GenerateProgrammingCode;
            Put["/api/bc"] = V1GenerateProgrammingCode;

            Get["/api/v1/bci/{image_tag}"] = V1GetGeneratedProgrammingCode;
            Get["/api/bci/{image_tag}"] = V1GetGeneratedProgrammingCode;

            // Test image capture
            Put["api/v1/imagetest/{reader_sn:serialnumber}"] = V1AutoImageTest;
            Put["api/imagetest/{reader_sn:serialnumber}"] = V1AutoImageTest;

            Put["api/v1/stopimagetest"] = V1StopImageTest;
            Put["api/v1/devtestpoint"] = V1devTestPoint;

        }


        #region API_v1


        // GET /api/v1/readers
        // Get scanners topology in JSON format.
        object V1GetTopology(dynamic parm)
        {
            _logger.Info("/api/toplogy");
            List<Scanner> readers = GetController().FindScannersTopologically();
            if (readers != null)
            {
                string json = JsonConvert.SerializeObject(readers);
                return Response.AsText(json);
            }
            return Response.AsText("[]").WithStatusCode(HttpStatusCode.BadRequest);
        }

        // GET /api/v1/serverconfig
        object V1GetServerConfig(dynamic parm)
        {
            return Response.AsText(JsonConvert.SerializeObject(GetController().GetServerConfig()));
        }

        // PUT /api/v1/setserverparam
        object V1SetServerParam(dynamic parm)
        {
            var param = this.Bind<ServerParam>();

            GetController().SetServerParam(param);

            return HttpStatusCode.OK;
        }

        // GET /api/v1/resetserverconfig
        object V1ResetServerConfig(dynamic parm)
        {
            GetController().ResetServerConfig();

            return HttpStatusCode.OK;
        }

        // GET /api/v1/reader/{reader_sn}
        // Get information on particular reader by serial number.
        object V1GetReaderDetails(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();

            if (request.reader_sn == null)
                return HttpStatusCode.BadRequest;

            Scanner reader = GetController().FindScannerBySerialNumber(request.reader_sn);

            if (reader != null)
            {
                return Response.AsText(JsonConvert.SerializeObject(reader));
            }
            return Response.AsText("[]").WithStatusCode(HttpStatusCode.BadRequest);
        }


        // GET /api/v1/readers/{reader_sn}/image
        // Capture image from reader specified by {reader_sn}.
        object V1CaptureImage(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();

            _logger.Info(string.Format("Image Capture Request. sn: {0}", request.reader_sn));

            if (request.reader_sn != null && GetController().GetScannerImage(request.reader_sn, ImageCaptureType.DecodeImage, 0, true))
            {
                return HttpStatusCode.OK;
            }

            return HttpStatusCode.NotFound;
        }

        // GET /api/v1/imagelist/{reader_sn}
        // Gets a list of filenames and IDs for images in the capture queue
        // of the reader specified by {reader_sn}.
        object V1GetImageList(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();
            _logger.Info("Image List Request. sn: " + request.reader_sn);

            if (request.reader_sn != null)
            {
                return GetController().GetImageList(request.reader_sn);
            }

            return HttpStatusCode.BadRequest;
        }

        // GET /api/v1/reader/{reader_sn}/nextnoreadimage
        // Capture next No Read image from reader specified by {reader_sn}.
        object V1GetNextNoReadImage(dynamic parm)
        {
            var request = this.Bind<ImageRequest>();

            _logger.Info(string.Format("No Read Image Capture Request. sn: {0}, frame: {1}", request.reader_sn, request.frame));

            if (request.reader_sn != null && GetController().GetScannerImage(request.reader_sn, ImageCaptureType.SpecifiedFrame, request.frame, true))
            {
                return HttpStatusCode.OK;
            }

            return HttpStatusCode.NotFound;
        }

        // GET /api/v1/Image/{image_id}.{file_type}
        //   Download an image from a reader by image_id
        object V1DownloadImage(dynamic parm)
        {
            _logger.Info("/Image/ImageID : " + parm.ImageID.ToString());

            Image imageobj = GetController().GetCachedImage(Convert.ToUInt32((int)parm.ImageID));
            if (imageobj != null)
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                string rawformat = imageobj.RawFormat.ToString();
                var content = "image/" + rawformat;

                imageobj.Save(stream, imageobj.RawFormat);
                stream.Position = 0;

                return Response.FromStream(stream, content);
            }
            return HttpStatusCode.NotFound;
        }

        // GET /api/v1/event/{eventid}
        // Get the specified scan event by ID
        object V1GetEvent(dynamic parm)
        {
            _logger.Info("V1GetEvent");
            object ev = GetController().GetCachedEvent(Convert.ToUInt32((int)parm["eventid"]));
            if (ev != null)
            {
                return Response.AsJson(ev, HttpStatusCode.OK);

            }
            _logger.Warn("Failed to get event specified.");
            return HttpStatusCode.NotFound;
        }


        // PUT /api/v1/mode/{address}
        // Put a scanner into a mode based on the reader_guid {reader_guid}.
        // {reader_guid} is a guid that is assigned to every scanner and is returned in response
        // to /api/v1/mode query.
        object V1SetMode(dynamic parm)
        {
            var request = this.Bind<SetModeRequest>();

            _logger.Info("Put scanner mode change request: " + request.reader_sn + "  " + request.mode);

            if (request.mode == null)
            {
                _logger.Warn("Missing required parameter. Mode not specified");

                return Negotiate.
                    WithModel("Missing required parameter. Mode not specified").
                    WithStatusCode(HttpStatusCode.BadRequest);
            }

            if (request.reader_sn == null &&
                request.reader_id <= 0 &&
                request.reader_guid == Guid.Empty)
            {
                // No way to identify a scanner, return error 400
                _logger.Warn("Missing required parameter.");

                return Negotiate.
                    WithModel("Missing required parameter. No scanner identification.").
                    WithStatusCode(HttpStatusCode.BadRequest);
            }

            ScannerDefines.ScannerModes mode;
            if (!ScannerDefines.GetMode(request.mode, out mode))
            {
                _logger.Warn("Specified mode not found.");

                return Negotiate.
                    WithModel("Unrecognized mode requested: " + request.mode).
                    WithStatusCode(HttpStatusCode.BadRequest);
            }

            // Attempt to set mode
            int status = 0;
            if (request.reader_id > 0)
            {
                status = GetController().HostSetMode((uint)request.reader_id, mode, true);
            }
            else if (request.reader_sn != null)
            {
                status = GetController().HostSetMode(request.reader_sn, mode, true);
            }
            else if (request.reader_guid != Guid.Empty)
            {
                status = GetController().HostSetMode(request.reader_guid, mode, true);
            }

            if (status == 0)
            {
                return HttpStatusCode.OK;
            }

            // Failed to set mode
            _logger.Error("Failed to set mode.  Status: " + ScannerDefines.LookupStatusCode(status));

            return Negotiate.
                WithModel("Failed to set mode.  Status: " + ScannerDefines.LookupStatusCode(status)).
                WithStatusCode(HttpStatusCode.BadRequest);
        }

        // PUT /api/v1/exitmode/{mode}
        // Change mode to be carried out when when a decode occurs.
        // Applies to all scanners unless a reader serial number is given.  Valid modes:
        //          - same:     Scanners remain in same mode after a good decode
        //          - standby:  Scanners will enter standby mode after a good decode
        //          - streaming:  Scanners will enter streaming data mode after a good decode
        //
        //  Scanners must be in test mode for this operation to be successful.
        object V1PutExitMode(dynamic parm)
        {
            _logger.Info("Set Exit mode request.");

            SetModeRequest request = this.Bind<SetModeRequest>();

            if (request.mode == null)
            {
                _logger.Warn("Mode not specified for SetExitMode request");
                return HttpStatusCode.BadRequest;
            }

            ScannerDefines.ScannerModes mode;
            if (!ScannerDefines.GetMode(request.mode, out mode))
            {
                _logger.Warn("Specified mode not found.");

                return Negotiate.
                    WithModel("Unrecognized mode requested: " + request.mode).
                    WithStatusCode(HttpStatusCode.BadRequest);
            }

            // Figure out which scanner to set exit mode for
            if (request.reader_sn == null)
                request.reader_sn = "";

            // Attempt to set mode
            GetController().SetExitMode(mode, request.reader_sn);

            return HttpStatusCode.OK;
        }

        // GET /api/v1/exitmode
        // Get exit mode of scanner specified by reader serial number
        object V1GetExitMode(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();
            string sn = request != null ? request.reader_sn : "";
            _logger.Info("Get Exit mode request " + sn);

            GetModeResponse response = new GetModeResponse()
                { mode = GetController().GetExitMode(sn) };

            return Response.AsJson(response, HttpStatusCode.OK).
                   WithStatusCode(HttpStatusCode.OK);
        }

        // PUT /api/v1/setting/{option?}/{address}
        // Get/Set attributes
        object V1SetAttribute(dynamic parm)
        {
            var request = this.Bind<SetGetAttributeRequest>();

            _logger.Info("Set Attribute " + request.reader_sn + ", " + request.value + ", " + request.setting);

            var json = new SetResponse();

            json.setting = request.setting;
            if (request.setting == null || request.value == null || request.reader_sn == null)
            {
                _logger.Warn("missing required parameter.");
                return HttpStatusCode.BadRequest;
            }

            json.result = GetController().SetAttribute(request.reader_sn, request.setting, request.value, true);

            return Response.AsJson(json, HttpStatusCode.OK);
        }

        // PUT /api/v1/setbatch/{option?}/{address}
        // Batch Set attributes
        // body content:  [setting: value,]
        // i.e inverseorientation:true, viewfinder:off
        object V1SetAttributesBatch(dynamic parm)
        {
            var request = this.Bind<SetAttributeBatchRequest>();

            _logger.Info("Set Attributes batch for " + request.reader_sn);

            string result = "";
            string success = ScannerDefines.LookupStatusCode((int)ScannerDefines.SCNRETURNCODE.SCN_SUCCESS);
            if (request.attributes == null || request.reader_sn == null)
            {
                _logger.Error("missing required parameter.");
                return HttpStatusCode.BadRequest;
            }

            result = GetController().SetAttributes(request.reader_sn, request.attributes, true);

            if (result == success)
                return HttpStatusCode.OK;
            else
                return Negotiate.
                        WithModel(result).
                        WithStatusCode(HttpStatusCode.BadRequest);
        }

        object V1GetAttribute(dynamic parm)
        {
            var request = this.Bind<SetGetAttributeRequest>();

            bool nolog = request.option != null && request.option == "nolog";
            if (!nolog)
            {
                _logger.Info("Get Attribute " + request.reader_sn + ", " + request.setting);
            }

            if (request.setting == null || request.reader_sn == null)
            {
                _logger.Warn("Missing required parameter.");
                return HttpStatusCode.BadRequest;
            }

            string[] properties = request.setting.Split(',');
            List<QueryResponse> result = GetController().QueryAttributes(properties, request.reader_sn, nolog);

            return Response.AsJson(result, HttpStatusCode.OK);
        }

        object V1SetAmbles(dynamic parm)
        {
            var request = this.Bind<SetAmblesRequest>();

            string status;

            // Validate request (perform some preliminary parameter validation)
            if (request.reader_sn == null || request.ambles == null)
            {
                status = "Missing Reader Serial Number";
                _logger.Warn(status);
                return Negotiate.
                    WithModel(status).
                    WithStatusCode(HttpStatusCode.BadRequest);
            }

            // Attempt to set amble
            string result = GetController().SetAmbles(request.reader_sn, request.ambles, request.DataFormat);
            if (result == ScannerDefines.LookupStatusCode((int)ScannerDefines.SCNRETURNCODE.SCN_SUCCESS))
                return HttpStatusCode.OK;

            return Response.AsText(result).
                WithStatusCode(HttpStatusCode.BadRequest);
        }

        object V1SetADF(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();

            _logger.Info("Set ADF: " + request.reader_sn);

            string filename = UploadFile(Request.Files, "ADF");

            if (filename == "")
            {
                _logger.Warn("File upload failed.");
                return HttpStatusCode.BadRequest;
            }

            var path = Path.Combine(config.GetUploadDirectory(), filename);

            if (request.reader_sn == null || path == null || path.Length == 0)
            {
                return HttpStatusCode.BadRequest;
            }

            // Attempt to set ADF
            GetController().SetADF(request.reader_sn, path);

            return HttpStatusCode.OK;
        }

        // Initialize, get supported attributes
        object V1InitAttributes(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();
            _logger.Info("Get init " + request.reader_sn);

            // Fetch the what the scanner is capable of
            var json = new ReaderSettings();

            string result = GetController().GetSupportedAttributes(request.reader_sn, out json.reader);
            if (result == ScannerDefines.LookupStatusCode((int)ScannerDefines.SCNRETURNCODE.SCN_SUCCESS))
                return Response.AsJson(json, HttpStatusCode.OK);

            return result;
        }

        object V1SetCaptureMode(dynamic parm)
        {
            lock (CaptureModeLock)
            {
                var request = this.Bind<CaptureModeRequest>();

                _logger.Info("Set Capture Mode. sn: " + request.reader_sn);
                _logger.Debug("Capture params are capture mode: " + request.capturemode +
                    " clear images: " + request.clearimages.ToString() +
                    " No Read: " + request.noread.ToString());


                if (request.reader_sn == null)
                {
                    _logger.Warn("Missing required parameter.");
                    return HttpStatusCode.BadRequest;
                }

                GetController().SetCaptureMode(request.reader_sn, request.capturemode, request.noread, request.clearimages);

                return HttpStatusCode.OK;
            }
        }

        object V1devTestPoint(dynamic request)
        {
            GetController().DevTestPoint("");
            return HttpStatusCode.OK;
        }

        object V1SetCaptureParameter(dynamic parm)
        {
            var request = this.Bind<SetCaptureParameterRequest>();

            _logger.Info("Set Capture Parameter. sn: " + request.reader_sn );

            if (request.reader_sn == null || request.value == null)
            {
                _logger.Warn("Missing reader sn.");
                return HttpStatusCode.BadRequest;
            }

            GetController().SetCaptureParameter(request.reader_sn, request.value);

            return HttpStatusCode.OK;
        }

        // Update Firmware
        // POST /api/v1/updatereaders
        //
        // Request:
        //  A request is assembled using POST multi-part with the following parts:
        //      Part 1: List of readers to update.
        //      Part 2: <file to upload> e.g. <firmware file>
        //
        object V1UpdateReaders(dynamic parm)
        {
            var request = this.Bind<UpdateReadersRequest>();
            string filename = UploadFile(Request.Files, "firmware");

            // Validate request
            if (request.readers == null || filename.Length == 0)
            {
                _logger.Warn("Update Readers Bad Request");
                return HttpStatusCode.BadRequest;
            }

            _logger.Info("Update Readers: " + request.readers.Length);
            string result = "";

            var path = Path.Combine(config.GetUploadDirectory(), filename);

            // Attempt to update firmware
            result = JsonConvert.SerializeObject(GetController().UpdateFirmware(request.readers, path));

            return Response.AsJson(result, HttpStatusCode.OK).
                   WithStatusCode(HttpStatusCode.OK);
        }

        // Update Firmware to factory release
        // POST /api/v1/updaterelease
        //
        // Request:
        //  A request is assembled using POST multi-part with the following parts:
        //      Part 1: List of readers to update.
        //
        object V1UpdateToRelease(dynamic parm)
        {
            var request = this.Bind<UpdateReadersRequest>();

            // Validate request
            if (request.readers == null)
            {
                _logger.Warn("Update Readers to Release, bad request. No readers specified");
                return HttpStatusCode.BadRequest;
            }

            _logger.Info("Update Readers to Release Firmware: " + request.readers.Length);
            string result = "";

            // Attempt to update firmware using factory release FW
            result = JsonConvert.SerializeObject(GetController().UpdateFirmware(request.readers, ""));

            return Response.AsJson(result, HttpStatusCode.OK).
                   WithStatusCode(HttpStatusCode.OK);
        }

        // Check for WebLink PC Utility Update
        // GET /api/v1/weblinkpcupdatecheck
        // 
        // Respond with the latest version and the version that this server is running
        object V1CheckForWebLinkPCUpdate(dynamic parm)
        {
            WebService service = new WebService();

            string[] version = service.CheckForWebLinkPCUpdate();


            return Response.AsJson(version, HttpStatusCode.OK).
                WithStatusCode(HttpStatusCode.OK);
        }

        // Update the WebLink PC utilitiy
        // GET /api/v1/weblinkpcupdate
        // 
        async Task V1WebLinkPCUpdate(dynamic parm)
        {
            // Start the updater download and replacement
            WebService service = new WebService();
            await Task.Run(() => {
                return service.UpdateWebLinkPC();
            });
        }

        /// <summary>
        /// Get result of WebLink PC Utility Update
        /// GET /api/v1/getupdatedetails
        /// </summary>
        /// <returns>Respond with the result of the WebLink PC update</returns>
        object V1GetWebLinkPCUpdateDetails(dynamic parm)
        {
            WebService service = new WebService();
            string[] version = service.GetUpdateWebLinkPCDetails();
            return Response.AsJson(version, HttpStatusCode.OK).
                WithStatusCode(HttpStatusCode.OK);
        }

        // Check Server Status
        // GET /api/v1/checkserverstatus
        // 
        // Respond with server status info
        object V1CheckServerStatus(dynamic parm)
        {
            _logger.Info("Check Server Status");

            return Response.AsJson(GetController().GetServerStatus(), HttpStatusCode.OK).
                WithStatusCode(HttpStatusCode.OK);
        }

        // Submit Tray Application Command
        // PUT /api/v1/traycommand
        // 
        // Request commands to be passed to Tray Application
        // PipeCommand enumeration defined in RaptorUtil
        object V1TrayCommand(dynamic parm)
        {
            var request = this.Bind<TrayCommand>();

            // Log all commands except LED's
            if (request.command != RaptorPipes.PipeCommands.APP_COMMAND_LED)
            {
                _logger.Info("Tray Command: " + request.command + " " + request.message);
            }

            RaptorPipes.PipeCommand response = GetController().
                GetCommunicator().
                Command(request.command, request.message);
            if (response == null)
                return HttpStatusCode.OK;

            return Response.AsJson(response, HttpStatusCode.OK).
                WithStatusCode(HttpStatusCode.OK);
        }

        // Abort firmware update
        // PUT /api/v1/abortupdate/{reader_sn}
        //
        // Response: abort result for the specified reader
        //
        object V1AbortUpdate(dynamic parm)
        {
            var request = this.Bind<BasicRequest>();

            _logger.Info("Put Abort Update: " + request.reader_sn);

            if (request.reader_sn == null)
                return HttpStatusCode.BadRequest;

            UpdateAbortResponse result = GetController().AbortUpdateFirmware(request.reader_sn);
            return Response.AsJson(result, HttpStatusCode.OK).
                WithStatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// Send a basic command to the specified scanner.  Intended for scanner setup commands.
        /// 
        /// Reqeust query:  {command?} specifies the command value.  Command must be one
        ///                 of the setup commands enumerated in ScannerDefines.ZebraCommands
        ///                 
        ///         For example:  /api/v1/basiccommand/9050458812?command=791
        /// </summary>
        /// <param name="parm">Scanner address</param>
        /// <returns></returns>
        object V1BasicCommand(dynamic parm)
        {
            var request = this.Bind<BasicCommandRequest>();
            if (request.reader_sn == null || request.command == null)
                return HttpStatusCode.BadRequest;

            _logger.Info("Basic Command, Reader: " + request.reader_sn);

            int command;
            if (!Int32.TryParse(request.command, out command))
                return HttpStatusCode.BadRequest;

            ScannerDefines.ZebraCommands cmd = 0;
            foreach (ScannerDefines.ZebraCommands scancmd in ZebraController.basic_scanner_commands)
            {
                if ((int)scancmd == command)
                {
                    cmd = scancmd;
                }
            }

            if (cmd == 0)
                return HttpStatusCode.BadRequest;

            GetController().BasicCommand(request.reader_sn, cmd);
            return HttpStatusCode.OK;
        }

        object V1GenerateProgrammingCode(dynamic parm)
        {
            var request = this.Bind<ProgrammingCodeRequest>();

            _logger.Info("Programming Barcode Request.");

            string image_tag = "";
            if (request.code != null)
            {
                image_tag = GetController().GenerateBarcode(request.code);
            }
            else if (request.attributes != null)
            {
                image_tag = GetController().GenerateBarcode(request.attributes);
            }

            // Barcode image tag must be 12 characters
            if (image_tag.Length != RaptorServer.RANDOM_TAG_LENGTH)
            {
                return Response.AsText(image_tag).WithStatusCode(HttpStatusCode.InternalServerError);
            }

            return Response.AsText(String.Format("http://localhost:{1}/api/v1/bci/{0}", image_tag, config.config.ServerPort)).WithStatusCode(HttpStatusCode.OK);
        }

        object V1GetGeneratedProgrammingCode(dynamic parm)
        {
            string image_tag = parm["image_tag"];
            Image imageobj = GetController().GetGeneratedBarcode(image_tag);
            if (imageobj != null)
            {
                MemoryStream stream = new MemoryStream();
                var format = ImageFormat.Jpeg;
                var content = "image/jpeg";
                imageobj.Save(stream, format);
                stream.Position = 0;

                return Response.FromStream(stream, content);
            }

            return HttpStatusCode.NotFound;
        }

        // Upload file for use in this session
        object V1UploadFile(object request)
        {
            string uploaded_file = UploadFile(Request.Files);
            if (uploaded_file != "")
            {
                FileUploadResponse response = new FileUploadResponse() { Identifier = uploaded_file };

                return Negotiate.
                    WithModel(response).
                    WithStatusCode(HttpStatusCode.OK);
            }
            return Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
        }

        // Starts the automatic image test when requested with the debug value
        object V1AutoImageTest(object request)
        {
            var param = this.Bind<SetCaptureParameterRequest>();
            if (param.value == "mscandebug")
            {
                GetController().StartAutoImageTest(param.reader_sn);
            }
            return HttpStatusCode.OK;
        }

        object V1StopImageTest(object request)
        {
            GetController().StopAutoImageTest();
            return HttpStatusCode.OK;
        }
        #endregion

        // Utility methods
        #region utilities

        // Upload file for use in this session
        //
        // Returns the stored file name (GUID prefixed), or "" on failure.
        string UploadFile(IEnumerable<HttpFile> files, string name = "file")
        {
            HttpFile upload_file = null;
            if (files != null)
            {
                upload_file = files.FirstOrDefault(k => k.Key == name);
            }

            if (upload_file != null)
            {
                try
                {
                    Guid file_id = Guid.NewGuid();
                    string stored_name = file_id.ToString() + Path.GetFileName(upload_file.Name);

                    // save file to design file directory
                    var path = Path.Combine(
                        config.GetUploadDirectory(),
                        stored_name);
                    using (var fileStream = File.Create(path))
                    {
                        upload_file.Value.CopyTo(fileStream);
                    }
                    return stored_name;
                }
                catch (Exception ex)
                {
                    _logger.Error("UploadFile Exception: " + ex.Message);
                    return "";
                }
            }

            _logger.Warn("No file available to upload.");
            return "";
        }


        // ValidateHeader(Headers)
        //
        // Check that the header conforms to the API-version if included, and
        // if not, ensure it conforms to our custom MIME type that we use for this server.
        bool ValidateHeader(RequestHeaders headers)
        {
            bool passed = false;

            foreach (var header in headers)
            {
                // Check for api-version parameter, and allow request through if it is 1
                if (header.Key == "api-version")
                {
                    passed = String.Join("", header.Value) == "1";
                }
            }

            // If api-version is not present, check that the MIME type conforms to our proprietary type
            if (!passed)
            {
                foreach (Tuple<string, decimal> fmt in headers.Accept)
                {
                    passed = fmt.Item1.Contains(MediaTypes.Version1);
                }
            }
            return (passed);
        }

        #endregion
    }
}
