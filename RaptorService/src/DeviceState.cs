/*
 * Holds the mutable state kept for one scanner: firmware update progress, event and image ids,
 * capture and view flags, mode settings and frame list. It also owns an AutoResetEvent for image
 * waits. The constructor sets the starting values that differ from defaults, and Dispose releases
 * the wait handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RaptorService
{
    public class DeviceState : IDisposable
    {
        // Shared device information
        public int firmware_count { get; set; }
        public bool firmware_updating { get; set; }
        public int firmware_reset_count { get; set; }
        public uint barcode_event_id { get; set; }
        public uint parent_image_id { get; set; }
        public bool auto_image_capture { get; set; }
        public bool presentation_mode { get; set; }
        public bool clear_image_after_capture { get; set; }
        /// <summary>
        /// Created unsignalled; each Set releases a single waiter and then resets on its own.
        /// </summary>
        public AutoResetEvent image_wait = null;
        public String cached_no_read_state { get; set; }
        public bool run_view_active { get; set; }
        public int run_view_port { get; set; }
        public uint parent_scanner_id { get; set; }
        public uint scanner_id { get; set; }
        public String exit_mode { get; set; }
        public ScannerDefines.ScannerModes host_mode_switch { get; set; }

        public List<int> image_frames { get; set; }
        public bool initialized { get; set; }
        public bool SetupViewReset { get; set; }
        public bool snapshot_mode = false;

        public DeviceState()
        {
            image_wait = new AutoResetEvent(false);
            firmware_updating = false;
            cached_no_read_state = "";
            // Default exit mode is to not suspend
            exit_mode = ScannerDefines.ScannerModes.WEBNORMAL.ToString();
            initialized = false;
        }

        public void Dispose()
        {
            image_wait.Dispose();
            GC.SuppressFinalize(this);
        }

    }
}
