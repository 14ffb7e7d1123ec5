/*
 * Data-contract event carrying a device's binary payload with its size and a short format code;
 * the payload is typed as object, so its serialized shape depends on its runtime type.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace RaptorService
{
    [DataContract]
    public class EventBinaryData
    {
        [DataMember]
        public string serialnumber;                  // device serial number
        [DataMember]
        public EventIDs eventids;              // Combination of event_source, event_group, event_id
        [DataMember]
        public DateTime timestamp;                  // ISO8601 format: YYYY-MM-DDTHH:MM:SS+02:00 (with timezone offset from UTC)
        [DataMember]
        public int size;
        [DataMember]
        public short sDataFormat;
        [DataMember]
        public object sfBinaryData;

        /// <summary>
        /// Only this_id inside eventids is assigned here; timestamp keeps its default DateTime
        /// value unless the caller sets it.
        /// </summary>
        public EventBinaryData(string serialnumber, uint id, int size, short format, object data)
        {
            this.serialnumber = serialnumber;
            this.eventids.this_id = id;
            this.size = size;
            this.sDataFormat = format;
            this.sfBinaryData = data;
        }
    }

}
