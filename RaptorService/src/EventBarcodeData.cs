/*
 * Data-contract classes describing one barcode read for serialization: an EventBarcodeData event
 * holds a BarcodeData, which holds an Ambles of three integers. The constructors create the nested
 * objects, so a new event serializes with non-null barcodedata and ambles.
 */
using System.Runtime.Serialization;

namespace RaptorService
{
    [DataContract]
    public class Ambles
    {
        [DataMember]
        public int prefix;
        [DataMember]
        public int suffix1;
        [DataMember]
        public int suffix2;
        /// <summary>
        /// Resets the three fields to zero; no other state is touched.
        /// </summary>
        public void ClearAmbles()
        {
            this.prefix = 0;
            this.suffix1 = 0;
            this.suffix2 = 0;
        }
    }

    [DataContract]
    public class BarcodeData
    {
        [DataMember]
        public int datatype;
        [DataMember]
        public string datalabel;
        [DataMember]
        public string rawdata;
        [DataMember]
        public Ambles ambles;
        [DataMember]
        public int[] corners;
        [DataMember]
        public int decoder;
        public BarcodeData()
        {
            this.ambles = new Ambles();
        }
    }

    [DataContract]
    public class EventBarcodeData : WebsocketEventData
    {
        [DataMember]
        public BarcodeData barcodedata;


        /// <summary>
        /// The base constructor sets the serial number, source, current local time and a new event
        /// id from GetID.
        /// </summary>
        public EventBarcodeData(string serialnumber, string src) : base(serialnumber, src)
        {
            this.barcodedata = new BarcodeData();
        }
    }
}
