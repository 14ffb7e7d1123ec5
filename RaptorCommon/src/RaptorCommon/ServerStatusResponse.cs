/*
 * A status record for Json.NET. Only ZebraController has an explicit JSON name; the other fields
 * use their own names.
 */
using Newtonsoft.Json;

namespace RaptorCommon
{
    public class ServerStatusResponse
    {
        [JsonProperty("ZebraController")]
        public bool ZebraController;
        public bool TaskTrayApp;
        public string ServerPort;
        public string ServerRoot;
        public bool TrayAutoLoad;
    }
}
