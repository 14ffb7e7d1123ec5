using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RaptorService
{
    /// <summary>
    /// A firmware part number as a scanner reports it or a firmware file is named, for example
    /// "PAADJC06S00-001-R00": "P", the seven-character product code, the major revision after the
    /// first dash, and the release letter (R is released) with the minor revision.
    /// </summary>
    public class ScannerPartNumber
    {
        private static readonly Regex part_format = new Regex(@"P([A-Z0-9]{7})S\d{2}-(\d{3})-([A-Z])(\d{2})", RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, ScannerModels> products = new Dictionary<string, ScannerModels>(StringComparer.OrdinalIgnoreCase)
        {
            { "AADJC06", ScannerModels.DS3608 },
            { "AADKC06", ScannerModels.DS3678 },
            { "AACNC07", ScannerModels.FLB3678 },
            { "AADSC49", ScannerModels.DS4308XD }
        };

        public ScannerModels product_model = ScannerModels.UNKNOWN;
        public int major_revision;
        public int minor_revision;
        public bool released;
        public bool is_valid;

        public ScannerPartNumber()
        {
        }

        public ScannerPartNumber(string part)
        {
            Match m = part_format.Match(part ?? "");
            if (!m.Success)
                return;
            product_model = LookupProduct(part);
            major_revision = Int32.Parse(m.Groups[2].Value);
            released = m.Groups[3].Value.ToUpper() == "R";
            minor_revision = Int32.Parse(m.Groups[4].Value);
            is_valid = product_model != ScannerModels.UNKNOWN;
        }

        public static ScannerModels LookupProduct(string firmware)
        {
            Match m = part_format.Match(firmware ?? "");
            ScannerModels model;
            if (m.Success && products.TryGetValue(m.Groups[1].Value, out model))
                return model;
            return ScannerModels.UNKNOWN;
        }

        public static bool IsModelImageLocked(ScannerModels model)
        {
            return model > ScannerModels.IMAGE_LOCKED;
        }
    }
}
