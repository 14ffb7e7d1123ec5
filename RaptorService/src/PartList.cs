using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using RaptorCommon;

namespace RaptorService
{
    /// <summary>
    /// This class is used to maintain a list of scanner part numbers. When an instance of this
    /// class is instantiated, it builds an internal list of all Firmware part numbers
    /// in the product/firmware directory. This is the directory where the files are
    /// deployed as part of the installation of the firmware.
    /// 
    /// The ScannerPartNumber class is used to evaluate the name of the files
    /// (i.e. 82-71718-09.zip).
    /// 
    /// The list can then be enumerated to discover what firmware is available.
    /// </summary>
    public class PartList
    {
        /// <summary>
        /// Holds one entry per product model: the source file path and its parsed part number.
        /// </summary>
        private List<Tuple<string, ScannerPartNumber>> _parts;

        /// <summary>
        /// The constructor will call the LoadParts method to build the internal list
        /// of firmware part numbers
        /// </summary>
        /// <param name="filepath">The path of the directory containing the firmware files (.zip or .DAT)</param>
        public PartList(string filepath)
        {
            _parts = new List<Tuple<string, ScannerPartNumber>>();

            LoadParts(filepath);
        }

        /// <summary>
        /// This method builds the internal list of firmware part numbers. The
        /// GetParts() method can be called after.
        /// </summary>
        /// <param name="filepath">The path of the directory containing the firmware files (.zip or .DAT)</param>
        public void LoadParts(string filepath, bool clear_existing = true)
        {
            //Validate that the path exists
            if (!Directory.Exists(filepath))
            {
                //if it doesn't, look in the firmware folder under the product file path
                filepath = Path.Combine(ConfigManager.GetProductFilePath(), "firmware");
                if (!Directory.Exists(filepath))
                {
                    return;
                }
            }

            //Get a list of firmware file names from the firmware directory. The dat filename is
            //all that is needed to determine the part number
            var files = Directory.GetFiles(filepath);

            if (clear_existing)
            {
                _parts.Clear();
            }

            ScannerPartNumber part;
            foreach (var file in files)
            {
                // Each entry in an archive is registered against the archive's own path, not the
                // entry name.
                if (file.Contains(FirmwarePackage.PACK_EXT))
                {
                    //Going to open the archive to get the contained file names (without the extension)
                    using (var archive = ZipFile.OpenRead(file))
                    {
                        foreach (var e in archive.Entries)
                        {
                            //The part number class takes the file name, not the path or
                            //extension as its single c'tor argument
                            part = new ScannerPartNumber(Path.GetFileNameWithoutExtension(e.FullName));
                            AddPart(file, part);
                        }
                    }
                }
                else if (file.Contains(FirmwarePackage.FIRM_EXT) || file.Contains(FirmwarePackage.FIRM_EXT.ToLower()))
                {
                    //The part number class takes the file name, not the path or
                    //extension as its single c'tor argument
                    part = new ScannerPartNumber(Path.GetFileNameWithoutExtension(file));
                    AddPart(file, part);
                }
            }
        }

        /// <summary>
        /// Invalid part numbers are dropped. When the model is already listed, the new part
        /// replaces it only if it is released and the old one is not, or its minor revision is
        /// higher with a major revision no lower.
        /// </summary>
        private void AddPart(string file, ScannerPartNumber part)
        {
            if (part.is_valid)
            {
                var existing = _parts.Find(p => p.Item2.product_model == part.product_model);
                if (existing != null)
                {
                    var replace = false;
                    ScannerPartNumber test = existing.Item2;
                    if (!test.released && part.released)
                    {
                        replace = true;
                    }
                    else if (part.major_revision >= test.major_revision &&
                        part.minor_revision > test.minor_revision )
                    {
                        replace = true;
                    }

                    if (replace)
                    {
                        _parts.Remove(existing);
                    }
                    else
                    {
                        return;
                    }
                }
                _parts.Add(new Tuple<string, ScannerPartNumber>(file, part));
            }
        }

        /// <summary>
        /// Compares the supplied part number to the part number with the same model number in the internal
        /// list.
        /// </summary>
        /// <param name="part">A scanner part number to compare agains the internal list</param>
        /// <returns>An enumeration indicating the outcome of the comparison.</returns>
        public ScannerRevCompare ComparePart(ScannerPartNumber part)
        {
            ScannerPartNumber based_on_list = GetPartByModel(part.product_model);

            //Validate if either part number is invalid, then just return.
            if (!based_on_list.is_valid || !part.is_valid)
            {
                return ScannerRevCompare.UNKNOWN;
            }

            if (!part.released && based_on_list.released)
            {
                return ScannerRevCompare.OLDER_REV;
            }
            //First check to see if the major revisions are the same, then check the minor revisions
            if (part.major_revision == based_on_list.major_revision)
            {
                if (part.minor_revision == based_on_list.minor_revision)
                {
                    return ScannerRevCompare.SAME_REV;
                }
                else if (part.minor_revision < based_on_list.minor_revision)
                {
                    return ScannerRevCompare.OLDER_REV;
                }
                else
                {
                    return ScannerRevCompare.NEWER_REV;
                }
            }
            else if (part.major_revision < based_on_list.major_revision)
            {
                return ScannerRevCompare.OLDER_REV;
            }

            return ScannerRevCompare.NEWER_REV;
        }

        /// <summary>
        /// Compares the supplied scanner part number ("84-71243-67") to the part number with the same model number in the internal
        /// list.
        /// </summary>
        /// <param name="partnumber">A scanner part number to compare against the internal list</param>
        /// <returns>An enumeration indicating the outcome of the comparison.</returns>
        public ScannerRevCompare ComparePart(string partnumber)
        {
            return ComparePart(new ScannerPartNumber(partnumber));
        }

        public string GetFilePath(ScannerModels model)
        {
            var tup = _parts.Find(part => part.Item2.product_model == model);
            if (tup != null)
            {
                return tup.Item1;
            }
            return "";
        }

        public ScannerPartNumber GetPartByModel(ScannerModels model)
        {
            var tup = _parts.Find(part => part.Item2.product_model == model);
            if (tup != null)
            {
                return tup.Item2;
            }
            // A default part number stands for "not found"; callers check is_valid.
            return new ScannerPartNumber();
        }
    }
}
