/*
 * Wraps one firmware file, either a zip package with several per-model images or a single .DAT
 * image, and returns a file path for a requested scanner model. Load must run first, because it
 * sets the package flag and FirmwareAvailable. GetFirmware reads those to choose between
 * extracting the matching zip entry into the configured upload directory and checking the .DAT
 * file's own name. Extracted paths are remembered so each entry is written once per instance, and
 * Dispose closes the open archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace RaptorService
{
    /// <summary>
    /// Models and logs the zebra firmware package
    /// </summary>
    public class FirmwarePackage : IDisposable
    {
        /// <summary>
        /// Matched with a case-sensitive Contains anywhere in the path, not only at the end, so
        /// "a.zip.bak" counts as a package while "A.ZIP" falls through to the .DAT test.
        /// </summary>
        public const string PACK_EXT = ".zip";
        public const string FIRM_EXT = ".DAT";

        #region Variables
        private ZipArchive _firmwareArchive;
        private ScannerPartNumber part;
        private string _baseFile;
        /// <summary>
        /// Length of a GUID in its default hyphenated text form, 36 characters, used to cut a GUID
        /// prefix off a .DAT file name.
        /// </summary>
        private int _guidLength;
        private bool _isPackage;
        // An instance of the config manager to access configuration settings
        private readonly RaptorCommon.ConfigManager _configMgr;
        /// <summary>
        /// Full paths already written by this instance; ExtractModel skips an entry whose target
        /// path is listed here.
        /// </summary>
        private List<string> _extractedFiles;
        /// <summary>
        /// When set, GetFirmware returns the .DAT path even if the model parsed from its name
        /// differs from the one requested.
        /// </summary>
        private bool DevMode;
        #endregion

        public bool FirmwareAvailable { get; private set; }

        #region Constants
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        public FirmwarePackage(RaptorCommon.ConfigManager mgr)
        {
            _guidLength = new Guid().ToString().Length;
            _configMgr = mgr;
            DevMode = mgr.config.Debug.Contains("DevMode");
            _isPackage = false;
            FirmwareAvailable = false;
            _extractedFiles = new List<string>();
        }

        /// <summary>
        /// Returns false only when opening throws or when a .DAT path does not exist; a path
        /// matching neither extension returns true with FirmwareAvailable still false, so callers
        /// must check that property, not the return value.
        /// </summary>
        public bool Load(string filename)
        {
            try
            {
                _baseFile = filename;

                FirmwareAvailable = false;

                if (filename.Contains(PACK_EXT))
                {
                    _firmwareArchive = ZipFile.OpenRead(filename);
                    FirmwareAvailable = true;
                    _isPackage = true;
                }
                else if (filename.ToUpper().Contains(FIRM_EXT))
                {
                    if (!File.Exists(filename))
                    {
                        return false;
                    }

                    _isPackage = false;
                    FirmwareAvailable = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Erroring loading firmware package: " + ex.Message);
                return false;
            }
        }

        public string GetFirmware(ScannerModels model)
        {
            string result = "";

            if (FirmwareAvailable)
            {
                if (_isPackage)
                {
                    result = ExtractModel(model);
                }
                else
                {
                    string name = Path.GetFileName(_baseFile);

                    Guid g;
                    bool baseContainsGuid = false;
                    if (name.Length >= _guidLength)
                    {
                        baseContainsGuid = Guid.TryParse(name.Substring(0, _guidLength), out g);
                    }

                    // For a name made of a 36-character GUID followed by "82-71718-09.DAT", only
                    // the text after character 36 is parsed as the part number.
                    if (baseContainsGuid)
                    {
                        part = new ScannerPartNumber(name.Substring(_guidLength));
                    }
                    else
                    {
                        part = new ScannerPartNumber(name);
                    }

                   if (model == part.product_model || DevMode)
                    {
                        result = _baseFile;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Scans entries in archive order and stops at the first whose name parses to the requested
        /// model, whether or not extraction succeeds; later entries for the same model are never
        /// tried.
        /// </summary>
        private string ExtractModel(ScannerModels model)
        {
            string result = "";
            foreach (var e in _firmwareArchive.Entries)
            {
                var part = new ScannerPartNumber(e.Name);
                if (part.product_model == model)
                {
                    try
                    {
                        var uploadDir = _configMgr.GetUploadDirectory();
                        result = Path.Combine(uploadDir, e.FullName);
                        // Rejects entries whose combined path resolves outside the upload
                        // directory, for example names with ".." segments or rooted names, which
                        // Path.Combine would follow.
                        if (!IsWithinDirectory(uploadDir, result))
                        {
                            _logger.Error("Archive entry resolves outside the upload directory: " + e.FullName);
                            result = "";
                        }
                        else if (!_extractedFiles.Contains(result))
                        {
                            e.ExtractToFile(result, true);
                            _extractedFiles.Add(result);
                        }
                    }
                    catch (IOException ioe)
                    {
                        _logger.Error(ioe.Message);
                        result = "";
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Unable to extract file from archive: " + e.Name + " to " + result, ex);
                        result = "";
                    }
                    break;
                }
            }

            return result;
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Only the archive handle is released; files written by ExtractModel stay in the upload
        /// directory.
        /// </summary>
        public void Dispose()
        {
            if (_firmwareArchive != null)
            {
                _firmwareArchive.Dispose();
            }
            GC.SuppressFinalize(this);  // CA1816
        }
    }
}
