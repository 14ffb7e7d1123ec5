/*
 * Holds the server settings that ConfigManager reads from and writes to an XML file through
 * XmlSerializer, one element per property under a ConfigInfo root. The property initializers
 * supply the defaults. A new instance, or one deserialized from a file that lacks an element,
 * keeps those defaults for the missing values.
 */
using System;
using System.Xml.Serialization;
using RaptorService;
using System.IO;

namespace RaptorCommon
{
    [Serializable]
    [XmlRootAttribute("ConfigInfo")]
    public class ConfigInfo
    {        
        [XmlElement("TiffToPng")]
        public bool TiffToPng { get; set; }

        /// <summary>
        /// The default calls ConfigManager.GetProductFilePath, so building any ConfigInfo,
        /// including during deserialization, can read the registry the first time that path is
        /// needed.
        /// </summary>
        [XmlElement("Root")]
        public string Root { get; set; } = Path.Combine( ConfigManager.GetProductFilePath(),"WeblinkUI");

        [XmlElement("TempFolder")]
        public string TempFolder { get; set; } = "";

        [XmlElement("Username")]
        public string Username { get; set; } = "";

        [XmlElement("DateFormat")]
        public string DateFormat { get; set; } = "dd/mm/yyyy";

        [XmlElement("AttributesFile")]
        public string AttributesFile { get; set; } = "settings-config.json";

        [XmlElement("ForceSNAPIOnConnect")]
        public bool ForceSNAPIOnConnect { get; set; } = true;

        [XmlElement("FileUploadDirectory")]
        public string FileUploadDirectory { get; set; } = "upload";

        /// <summary>
        /// ServerPort and CurrentServerPort are separate settings. TrayCommand reads only
        /// CurrentServerPort to reach the local server.
        /// </summary>
        [XmlElement("ServerPort")]
        public string ServerPort { get; set; } = "8090";

        [XmlElement("CurrentServerPort")]
        public string CurrentServerPort { get; set; } = "8090";

        [XmlElement("LoadTrayApp")]
        public bool LoadTrayApp { get; set; } = true;

        [XmlElement("Debug")]
        public string Debug { get; set; } = "";

        /// <summary>
        /// ConfigManager.GetUpdateURL returns this value only when the registry has no UpdateURL
        /// string.
        /// </summary>
        [XmlElement("UpdateConfig")]
        public string UpdateConfig { get; set; } = "https://assets.vendor.example/m/50548fea93b80d7c/original/wlpc_vers_dev.xml";

        [XmlElement("UpdateURL")]
        public string UpdateURL { get; set; } = "";

        [XmlElement("SilentInstallArgs")]
        public string SilentInstallArgs { get; set; } = "/s";

        [XmlElement("ResetDelay")]
        public int ResetDelay { get; set; } = 1000;

        /// <summary>
        /// Stored as the enum member's name rather than its number, so the XML holds text such as
        /// "NONE".
        /// </summary>
        [XmlElement("GlobalExitMode")]
        public string GlobalExitMode { get; set; } = ScannerDefines.ScannerModes.NONE.ToString();
    }
}
