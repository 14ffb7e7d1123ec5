/*
 * Lets Nancy's JSON serializer write ScannerRevCompare values as their enum names and read them
 * back from those strings.
 */
using System;
using System.Collections.Generic;
using Nancy.Json;
using Newtonsoft.Json;

namespace RaptorService
{
    public class JsonConvertScannerRevCompareEnum : JavaScriptPrimitiveConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                yield return typeof(ScannerRevCompare);
            }
        }

        public override object Deserialize(object primitiveValue, Type type, JavaScriptSerializer serializer)
        {
            if (type == typeof(ScannerRevCompare))
            {
                ScannerRevCompare rev;
                // An unknown name returns null instead of throwing. Enum.TryParse also accepts
                // numeric strings such as "2". The cast assumes the JSON value arrived as a
                // string.
                if (Enum.TryParse((string)primitiveValue, out rev))
                {
                    return rev;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        public override object Serialize(object obj, JavaScriptSerializer serializer)
        {
            if (obj is ScannerRevCompare rev)
            {
                return rev.ToString();
            }
            return null;
        }
    }
}
