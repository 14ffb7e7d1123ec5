/*
 * Holds the JSON shapes for the settings and keycode files that RaptorServer.LoadJsonFile reads
 * with Newtonsoft.Json; JsonProperty maps each lowercase key to its property. ZebraAttribute's ID
 * is read through ZebraIDConverter, which removes a leading '~' and turns numeric IDs into text.
 * This lets GenerateBarcode compare IDs as plain strings when it searches the attribute list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaptorService
{
    #region JSON MODIFICATIONS
    public class En
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
    public class ModelDefaults
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Every bound is kept as a string, so numbers from the JSON stay as text and nothing here does
    /// arithmetic on them.
    /// </summary>
    public class Range
    {
        [JsonProperty("decimalplaces")]
        public string DecimalPlaces { get; set; }

        [JsonProperty("delta")]
        public string Delta { get; set; }

        [JsonProperty("max")]
        public string Max { get; set; }

        [JsonProperty("min")]
        public string Min { get; set; }

        [JsonProperty("offset")]
        public string Offset { get; set; }

        public override string ToString()
        {
            // Lines alternate between two-space indentation and none, and each value is printed as
            // is, with an empty string for a missing one.
            return "  decimalplaces: " + DecimalPlaces + "\r\n" +
                            "delta: " + Delta + "\r\n" +
                            "  max: " + Max + "\r\n" +
                            "min: " + Min + "\r\n" +
                            "  offset: " + Offset;
        }
    }

    public class KeyCode
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("keystroke")]
        public string KeyStroke { get; set; }

        [JsonProperty("category")]
        public string KeyCategory { get; set; }

        [JsonProperty("value")]
        public string KeyValue { get; set; }
    }

    public class ZebraAttributeValuePair
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// The converter is read-only: CanWrite is false, so the serializer writes ID normally and
    /// WriteJson is never called for it.
    /// </summary>
    public class ZebraIDConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.ValueType == typeof(string))
            {
                // TrimStart removes every leading '~': "~12" becomes "12", and so does "~~12".
                return ((string)reader.Value).TrimStart('~');
            }
          
            // Non-string tokens such as numbers are given as their invariant text.
            return reader.Value == null ? null : Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class ZebraAttribute
    {
        [JsonProperty("id")]
        [JsonConverter(typeof(ZebraIDConverter))]
        public string ID { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("desc")]
        public string Desc { get; set; }

        [JsonProperty("group")]
        public string group { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("ztype")]
        public string ZType { get; set; }

        /// <summary>
        /// Unlike most fields here, this one is an int, so a non-integer JSON value fails the whole
        /// load, which LoadJsonFile catches and logs.
        /// </summary>
        [JsonProperty("zflag")]
        public int zFlag { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("en")]
        public List<En> En { get; set; }

        [JsonProperty("editor")]
        public string Editor { get; set; }

        [JsonProperty("range")]
        public Range Range { get; set; }

        /// <summary>
        /// Starts each string as empty and each collection as an empty instance; group and zFlag
        /// are left at their defaults.
        /// </summary>
        internal ZebraAttribute()
        {
            this.ID = "";
            this.Title = "";
            this.Desc = "";
            this.Type = "";
            this.ZType = "";
            this.Size = "";
            this.Source = "";
            this.Access = "";
            this.En = new List<En>();
            this.Editor = "";
            this.Range = new Range();
        }

        public override string ToString()
        {
            string output = "  " + Title + "  id: " + ID + "\r\n" +
                            Desc + "\r\n" +
                            "type: " + Type + "  size: " + Size + "\r\n";
            // When Source is empty, the range block is printed if Range is set. Otherwise only the
            // source line is added.
            if (string.IsNullOrEmpty(Source.ToString()))
            {
                if (Range != null)
                    output = output + "range: \r\n" + Range.ToString();
            }
            else
            {
                output = output + "source: " + Source + "\r\n";
            }

            return output;
        }
    }
    #endregion

}
