/*
 * Declares shared contracts for the service: the scanner model and revision-comparison enums,
 * small data structs for events, queries and settings, and the event delegates. It also declares
 * the interfaces for the device server, firmware updater, tray communicator and web socket sender.
 * The firmware code in this document reads ScannerModels from parsed part numbers and returns
 * ScannerRevCompare from PartList.ComparePart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.Serialization;
using RaptorCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RaptorService
{
    /// <summary>
    /// Values run 0 to 8 from DS3608 to UNKNOWN. IMAGE_LOCKED is pinned at 10000, so DS3608I
    /// becomes 10001 and DS4308XDI 10002. Inserting a member anywhere shifts every later implicit
    /// value.
    /// </summary>
    public enum ScannerModels
    {
        DS3608,
        DS3678,
        FLB3678,
        DS4308XD,
        DS4308HC,
        DS4608XD,
        DS4608HC,
        DS4608SR,
        UNKNOWN,
        IMAGE_LOCKED = 10000,
        DS3608I,
        DS4308XDI
    }

    /// <summary>
    /// The members carry DataMember without a Name, so their field names are the serialised names.
    /// </summary>
    [DataContract]
    public struct EventIDs
    {
        [DataMember]
        public UInt32 this_id;
        [DataMember]
        public UInt32 parent_id;
        [DataMember]
        public UInt32 barcode_event_id;
    }

    public delegate void AttributeChangedEventHandler(object sender, AttributeChangedEventArgs e);

    public interface IDeviceController
    {
        void ForceSNAPI(bool enable);
        bool ControllerStatus();
    }

    public interface IDeviceServer
    {
        ServerStatusResponse GetServerStatus();
        RaptorCommon.ConfigInfo GetServerConfig();
        void ResetServerConfig();
        void SetServerParam(ServerParam sp);

        /// <summary>
        /// By default this asks for a decoded image at frame 0 with wait set to true.
        /// </summary>
        bool GetScannerImage(string reader_sn, ImageCaptureType image_type = ImageCaptureType.DecodeImage, int frame_number = 0, bool wait = true);

        List<Scanner> FindScannersTopologically();

        /// <summary>
        /// Readers can be looked up by serial number, numeric id or Guid; HostSetMode accepts the
        /// same three forms.
        /// </summary>
        Scanner FindScannerBySerialNumber(string reader_sn);
        Scanner FindScannerByID(uint id);
        Scanner FindScannerByGuid(Guid guid);

        Image GetCachedImage(UInt32 image_id);
        object GetCachedEvent(UInt32 event_id);

        string GenerateBarcode(List<ZebraAttributeValuePair> attributes_to_encode);
        string GenerateBarcode(string encode_string);
        Image GetGeneratedBarcode(string image_tag);

        bool BasicCommand(string reader_sn, ScannerDefines.ZebraCommands cmd);
        int HostSetMode(string reader_sn, ScannerDefines.ScannerModes mode, bool permanent = false);
        int HostSetMode(uint reader_id, ScannerDefines.ScannerModes mode, bool permanent = false);

        int HostSetMode(Guid reader_guid, ScannerDefines.ScannerModes mode, bool permanent = false);
        void SetExitMode(ScannerDefines.ScannerModes mode, string reader_sn = "");
        string GetExitMode(string reader_sn);

        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
        string GetSupportedAttributes(string reader_sn, out Reader response);
        List<QueryResponse> QueryAttributes(string[] attributes, string reader_sn, bool nolog = false);
        string SetAttribute(string reader_sn, string attribute, string value, bool persist = true);
        string SetAttributes(string reader_sn, List<ZebraAttributeValuePair> input, bool persist = true);
        string SetAmbles(string reader_sn, List<AmblePair> ambles, int data_format);
        void SetADF(string reader_sn, string filepath);
        void SetCaptureMode(string reader_sn, bool EnableAutoImageCapture, bool EnableNoRead, bool ClearImages);
        bool SetCaptureParameter(string reader_sn, string value);

        string GetImageList(string reader_sn);

        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
        List<UpdateReadersStatus> UpdateFirmware(string[] readers, string filename);
        UpdateAbortResponse AbortUpdateFirmware(string reader_sn);
        void StartAutoImageTest(string reader_sn);
        void StopAutoImageTest();
        void DevTestPoint(string message);

        RaptorWebSocketController GetSocketController();
        ITrayCommunicator GetCommunicator();
    }

    public interface IFileUploadHandler
    {
        System.Threading.Tasks.Task<FileUploadResult> HandleUpload(string fileName, System.IO.Stream stream);
    }

    /// <summary>
    /// UpdateFirmware matches the IDeviceServer signature, but abort differs: this returns the
    /// status text that FirmwareUpdateManager gets from ScannerDefines.LookupStatusCode, while
    /// IDeviceServer returns an UpdateAbortResponse.
    /// </summary>
    public interface IFirmwareUpdater
    {
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
        List<UpdateReadersStatus> UpdateFirmware(string[] readers, string filename);
        string AbortUpdateFirmware(string reader_sn);
    }

    public interface IRaptorService
    {
        CoreScanner.CCoreScanner GetScanner();
        void SendMessage(RaptorPipes.PipeCommands pcmd, string message = "");
        void StartRaptor(string[] args);
        void StopRaptor(bool restart = false);
        void SendLaunchPackage(LaunchPackage package);
        ITrayCommunicator GetCommunicator();
        bool PipeConnected { get; }
        bool ServerRunning { get; }

        event EventHandler<RaptorPipes.ScannerInstallEventArgs> InstallerStartedEvent;
        event EventHandler<RaptorPipes.ScannerInstallEventArgs> InstallerCompletedEvent;
    }

    interface IRaptorVersion
    {
        object GetReaderInfo(object parms);
    }

    public interface IScanner
    {
        /// <summary>
        /// device_state and ModelType are marked to be left out of JSON; handle carries no
        /// DataMember, while the remaining properties are given explicit wire names.
        /// </summary>
        [JsonIgnore]
        DeviceState device_state { get; }
        [JsonIgnore]
        ScannerModels ModelType { get; set; }
        [DataMember(Name = "mfgDate")]
        string mfgDate { get; set; }
        [DataMember(Name = "firmware")]
        string firmware { get; set; }
        [DataMember(Name = "name")]
        string name { get; set; }
        [DataMember(Name = "type", IsRequired = true)]
        string type { get; set; }
        int handle { get; set; }
        [DataMember(Name = "id")]
        UInt32 id { get; set; }
        [DataMember(Name = "serialnumber")]
        string serialnumber { get; set; }
        [DataMember(Name = "model")]
        string model { get; set; }
        [DataMember(Name = "guid", IsRequired = true)]
        Guid guid { get; set; }
        [DataMember(Name = "port")]
        string port { get; set; }
        [DataMember(Name = "claimed", IsRequired = true)]
        bool claimed { get; set; }
        [DataMember(Name = "scanners", IsRequired = true)]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", MessageId = "System.Collections.Generic.List`1", Justification = "See CA1716 issue - must wait until DataMember constructor arg is allowed.")]
        List<Scanner> scanners { get; set; }
        [DataMember(Name = "useHID", IsRequired = true)]
        bool useHID { get; set; }

        /// <summary>
        /// Serialised as the enum member's name, such as "NEWER_REV", rather than its number.
        /// </summary>
        [DataMember(Name = "rev_compare", IsRequired = true)]
        [JsonConverter(typeof(StringEnumConverter))]
        ScannerRevCompare rev_compare { get; set; }

        [DataMember(Name = "updating_firmware", IsRequired = true)]
        bool updating_firmware { get; set; }

        /// <summary>
        /// FirmwareUpdateManager.ResetFWUpdateFlag uses this to decide how many reset notices a
        /// device needs before it leaves the update list.
        /// </summary>
        bool IsCradle();


    }

    public interface ITrayCommunicator
    {
        RaptorPipes.PipeCommand Command(RaptorPipes.PipeCommands command, string message);
    }

    public interface IWebSocketSender
    {
        void SendAll(WebsocketEventData wse);

        void SendAll(string msg);

        void Send(string message, int port);

        bool IsConnected { get; }
    }
    
    public static class MediaTypes
    {
        /// <summary>
        /// Ends with '+', the structured-syntax suffix marker, so the value is only complete with a
        /// suffix appended.
        /// </summary>
        public const string Version1 = "application/vnd.evsalix.raptor-v1+";
    }   

    struct ProgrammingAttribute
    {
        public ZebraAttribute attrib;
        public string Value;
    }

    /// <summary>
    /// One result from IDeviceServer.QueryAttributes, with every field held as a string.
    /// </summary>
    public struct QueryResponse
    {
        public string setting;
        public string value;
        public string type;
    }

    public struct ReaderSettings
    {
        public Reader reader;
    }

    public delegate void ScannerResetEventHandler(object sender, ScannerResetEventAgs e);

    /// <summary>
    /// PartList.ComparePart gives UNKNOWN when either part number is invalid, and OLDER_REV when
    /// the reader's is unreleased but the listed one is released. Otherwise it compares major, then
    /// minor revision: reader 2.3 against listed 2.5 gives OLDER_REV, 2.5 gives SAME_REV, and 3.0
    /// gives NEWER_REV.
    /// </summary>
    public enum ScannerRevCompare
    {
        OLDER_REV,
        SAME_REV,
        NEWER_REV,
        UNKNOWN
    }      
    
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "System.String", Justification = "Required for the package files..not part of the API")]
    public struct ServerParam
    {
        public string paramName;
        public string paramValue;
    }

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not required")]
    public struct SetResponse
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "System.String", Justification = "Not required..type name matches config element")]
        public string setting;
        public string result;
    }

    public delegate void WebsocketConnectionEventHandler(object sender, WebsocketConnectionEventAgs e);

    public delegate void WebsocketMessageEventHandler(object sender, WebsocketMessageEventArgs e);

}
