/*
 * Holds one scanner's reported details together with the list of scanners attached to it.
 * Newtonsoft serializes it to JSON, leaving out device_state and ModelType and writing rev_compare
 * as its enum name. The DeviceState can be replaced through SetDeviceState, and the exit mode is
 * kept there as text, so SetExitMode and GetExitMode pass the mode through its name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RaptorService
{
    /// <summary>
    /// One scanner of the topology, with the scanners attached to it (a cradle holds its reader).
    /// </summary>
    public class Scanner : IScanner
    {
        public Scanner()
        {
            // Both start non-null, so a scanner with no children serializes an empty list and
            // exit-mode calls work before any SetDeviceState.
            scanners = new List<Scanner>();
            device_state = new DeviceState();
        }

        [JsonIgnore]
        public DeviceState device_state { get; private set; }

        [JsonIgnore]
        public ScannerModels ModelType { get; set; }

        public string mfgDate { get; set; }
        public string firmware { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public int handle { get; set; }
        public UInt32 id { get; set; }
        public string serialnumber { get; set; }
        public string model { get; set; }
        public Guid guid { get; set; }
        public string port { get; set; }
        public bool claimed { get; set; }
        public List<Scanner> scanners { get; set; }
        public bool useHID { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ScannerRevCompare rev_compare { get; set; }

        public bool updating_firmware { get; set; }

        public bool ImageLock { get; set; }

        /// <summary>
        /// The topology shares one DeviceState per scanner id across rebuilds.
        /// </summary>
        public void SetDeviceState(DeviceState state)
        {
            device_state = state;
        }

        public void SetExitMode(ScannerDefines.ScannerModes mode)
        {
            device_state.exit_mode = mode.ToString();
        }

        public ScannerDefines.ScannerModes GetExitMode()
        {
            ScannerDefines.ScannerModes mode;
            // Text that names no defined mode gives NONE; "snapi" still gives SNAPI because
            // GetMode ignores case.
            return ScannerDefines.GetMode(device_state.exit_mode, out mode) ? mode : ScannerDefines.ScannerModes.NONE;
        }

        public bool IsCradle()
        {
            // A null model counts as no cradle; the part numbers match anywhere in the model text
            // and are case-sensitive.
            string m = model ?? "";
            return m.Contains("FLB3678") || m.Contains("12-9000937") || m.Contains("V450-AK");
        }
    }
}
