using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace RaptorService
{
    /// <summary>
    /// Field names are the JSON keys sent to browser clients.
    /// </summary>
    [DataContract]
    public class WebsocketEventData
    {
        [DataMember]
        public string source; // ui, barcode, rfid, scanner, etc (combine with subsource?)
        [DataMember]
        public string serialnumber; // device serial number
        [DataMember]
        public EventIDs event_ids; // Combination of event_source, event_group, event_id
        [DataMember]
        public DateTime timestamp; // ISO8601 format: YYYY-MM-DDTHH:MM:SS+02:00 (with timezone offset from UTC)
        [DataMember]
        public string url; // for gui messages, source url
        [DataMember]
        public string value; // for gui messages, the incoming value
        [DataMember]
        public string message;

        /// <summary>
        /// Every instance takes the next process-wide event id, and the timestamp is local time.
        /// </summary>
        public WebsocketEventData(string serialnumber, string src)
        {
            this.serialnumber = serialnumber;
            this.source = src;
            this.timestamp = System.DateTime.Now;
            this.event_ids.this_id = GetID();
        }

        /// <summary>
        /// Used for scan gun input, which needs no device serial number.
        /// </summary>
        public WebsocketEventData(string src, string val, string msg)
        {
            this.serialnumber = "1"; //Not needed by the web app just setting it to something
            this.timestamp = System.DateTime.Now;
            this.event_ids.this_id = GetID();
            this.source = src;
            this.value = val;
            this.message = msg; // value & message used for only for scan gun

        }

        /// <summary>
        /// One lock and counter are shared by all event types, so ids start at 1 and rise by one
        /// per event; the uint wraps to 0 after 4294967295.
        /// </summary>
        private static object _eventLockObject = new object();

        private static uint _eventId=0;
        public static uint GetID()
         {
            lock (_eventLockObject)
            {
                return ++_eventId;
            }
        }
        /// <summary>
        /// Used for logging, and it leaves out message.
        /// </summary>
        public override string ToString()
        {
            return $"source: {source}, sn: {serialnumber}, eventid: {event_ids.this_id}, timestamp: {timestamp}, url: {url}, value: {value}";
        }
    }
}
