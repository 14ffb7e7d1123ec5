using System;
using System.Collections.Generic;

namespace RaptorService
{
    /// <summary>
    /// Opcodes, modes and status codes of the scanner driver, and the service's own modes.
    /// </summary>
    public static class ScannerDefines
    {
        public const string TAG_SCANNER_SNAPI = "SNAPI";
        public const string TAG_SCANNER_HIDKB = "USBHIDKB";

        /// <summary>
        /// Largest number of attributes asked for in one query.
        /// </summary>
        public const int MAX_ATTRIBUTE_COUNT = 1000;

        /// <summary>
        /// Device modes are named as the driver names the scanner types, valued as the host mode
        /// numbers a mode switch sends; the service's own modes follow from 100 on.
        /// </summary>
        public enum ScannerModes
        {
            NONE = 0,
            USBIBMHID = 1,
            USBIBMTT = 2,
            USBHIDKB = 3,
            USBOPOS = 4,
            SNAPI = 5,
            SNAPI_NOIMAGING = 6,
            USB_CDC = 7,
            SSI = 8,
            WEBNORMAL = 100,
            KeyboardWedge = 101,
            MultiScan = 102,
            MultiScanImaging = 103,
            RAPTOR_BT = 104
        }

        /// <summary>
        /// Driver opcodes sent through ExecCommand.
        /// </summary>
        public enum ZebraCommands
        {
            RSM_ATTR_DEVICE_CLAIM = 1500,
            RSM_ATTR_DEVICE_RELEASE = 1501,
            RSM_ATTR_EXECUTE_PRE_PNP_CMD = 1502,
            RSM_ATTR_EXECUTE_POST_PNP_CMD = 1503,
            SNAPI_ATTR_EXECUTE_DEVICE_SCAN_CANCEL = 2000,
            RSM_ATTR_ABORT_BULK_FIRMWARE_UPDATE = 2001,
            MGMT_ATTR_AIM_OFF = 2002,
            MGMT_ATTR_AIM_ON = 2003,
            PULL_TRIGGER = 2011,
            SNAPI_ATTR_EXECUTE_HOST_SERIAL_TRIGGER_ON = 2010,
            SNAPI_ATTR_EXECUTE_HOST_SERIAL_TRIGGER_OFF = 2012,
            SNAPI_ATTR_EXECUTE_DEVICE_SCAN_DISABLE = 2013,
            SNAPI_ATTR_EXECUTE_DEVICE_SCAN_ENABLE = 2014,
            MGMT_ATTR_EXECUTE_SET_PARAM_DEFAULTS = 2015,
            SNAPI_ATTR_EXECUTE_DEVICE_BEEP = 2018,
            REBOOT = 2019,
            SNAPI_ATTR_EXECUTE_DEVICE_IMAGE_SNAPSHOT = 3000,
            SNAPI_ATTR_EXECUTE_DEVICE_VIDEO_SNAPSHOT = 4000,
            SCANNER_ATTR_MSCAN = 6000,
            SCANNER_ATTR_PARAM = 6200
        }

        public static class ScannerReturnCodes
        {
            public const int STATUS_OK = 0;
        }

        public enum SCNRETURNCODE
        {
            SCN_SUCCESS = 0
        }

        /// <summary>
        /// Values of the capture attribute 6003; frame n of the image list is 100 + n, and 0 is
        /// no parameter.
        /// </summary>
        public enum CaptureParameters
        {
            SAME_AS_BARCODE = 1,
            JPEG = 2,
            BMP = 3,
            TIFF = 4,
            RAW_BW = 5,
            MSCAN = 10
        }

        private static readonly Dictionary<int, string> status_codes = new Dictionary<int, string>
        {
            { 0, "Success" },
            { 1, "Failure" },
            { 10, "Device locked" },
            { 100, "Invalid application handle" },
            { 101, "Communication library unavailable" },
            { 102, "Null buffer pointer" },
            { 103, "Invalid buffer pointer" },
            { 104, "Incorrect buffer size" },
            { 105, "Duplicate types" },
            { 106, "Incorrect number of types" },
            { 107, "Invalid argument" },
            { 108, "Invalid scanner id" },
            { 109, "Incorrect number of events" },
            { 110, "Duplicate event id" },
            { 111, "Invalid event id" },
            { 112, "Device unavailable" },
            { 113, "Invalid opcode" },
            { 114, "Invalid type" },
            { 115, "Async not supported" },
            { 116, "Opcode not supported" },
            { 117, "Operation failed" },
            { 118, "Request failed" },
            { 119, "Operation not supported for auxiliary scanners" },
            { 120, "Device busy" },
            { 200, "Already opened" },
            { 201, "Already closed" },
            { 202, "Closed" },
            { 300, "Invalid message format" },
            { 301, "Message not supported" },
            { 600, "Scanner not found" }
        };

        public static string LookupStatusCode(int status)
        {
            string text;
            return status_codes.TryGetValue(status, out text) ? text : "Unknown status: " + status;
        }

        public static string LookupImageEventType(short event_type)
        {
            switch (event_type)
            {
                case 1: return "Image Complete";
                case 2: return "Image Transfer Status";
                case 3: return "Image Error";
                default: return "Unknown image event: " + event_type;
            }
        }

        /// <summary>
        /// File extension of an image format as the driver numbers them (1 JPEG, 3 BMP, 4 TIFF).
        /// </summary>
        public static string GetFileType(short image_format)
        {
            switch (image_format)
            {
                case 1: return "jpg";
                case 3: return "bmp";
                case 4: return "tif";
                default: return "bin";
            }
        }

        /// <summary>
        /// A mode name from a request or a scanner's type string, in any case; false for none
        /// known.
        /// </summary>
        public static bool GetMode(string name, out ScannerModes mode)
        {
            return Enum.TryParse(name?.Trim(), true, out mode) && Enum.IsDefined(typeof(ScannerModes), mode);
        }

        /// <summary>
        /// A capture parameter by name or number; 0 when it is none.
        /// </summary>
        public static int GetCaptureParam(string value)
        {
            CaptureParameters param;
            if (Enum.TryParse(value?.Trim(), true, out param) && (Enum.IsDefined(typeof(CaptureParameters), param) || (int)param > 100))
                return (int)param;
            return 0;
        }
    }
}
