/*
 * Persists scanners and a global exit mode to scannerdb.json in the program data folder, as one
 * serialized Tuple of mode and scanner list. The constructor loads that file and falls back to an
 * empty list. Each accepted AddScanner rewrites the whole file and waits for the write. Dispose
 * writes once more.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using RaptorCommon;
using Newtonsoft.Json;
namespace RaptorService
{
    public class ScannerDatabase : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly String file_name;
        private List<Scanner> _scanners;
        public ScannerDefines.ScannerModes GlobalExitMode { get; set; } = ScannerDefines.ScannerModes.WEBNORMAL;

        public ScannerDatabase()
        {
            file_name = Path.Combine(ConfigManager.GetProgramDataPath(), "scannerdb.json");
            // Carries the defaults into the load, so if the load leaves the tuple as passed, the
            // mode stays WEBNORMAL and the null list is replaced below.
            Tuple<ScannerDefines.ScannerModes, List<Scanner>> database = new Tuple<ScannerDefines.ScannerModes, List<Scanner>>(GlobalExitMode, null);
            if (database != null)
            {
                RaptorServer.LoadJsonFile(file_name, ref database);
                GlobalExitMode = database.Item1;
                _scanners = database.Item2;
            }
            if (_scanners == null)
            {
                _scanners = new List<Scanner>();
            }

        }

        public void Dispose()
        {
            // Blocks until the final save completes before disposal returns.
            Task.Run(async () => 
            {
                await SaveDB();
            }).Wait();

        }

        // Used to load scanners found in ScannerManager Discover
        public void AddScanners(Scanner[] scanners)
        {
            if (scanners == null)
            {
                return;
            }
            foreach (Scanner s in scanners)
            {
                AddScanner(s);
            }
        }

        /// <summary>
        /// Stores only scanners with a non-empty guid and SNAPI type. A guid already listed
        /// replaces its entry in place, keeping one entry per guid.
        /// </summary>
        public void AddScanner(Scanner s)
        {
            // Check for no guid?
            if (s.guid == Guid.Empty)
            {
                return;
            }

            if (s.type != ScannerDefines.TAG_SCANNER_SNAPI)
            {
                return;
            }

            int i = _scanners.FindIndex(item => item.guid == s.guid);
            if (i == -1)
            {
                _scanners.Add(s);
            }
            else
            {
                _scanners[i] = s;
            }
            // Waited for, so the write is finished when this method returns.
            SaveDB().Wait();
        }

        public async Task SaveDB()
        {
            // Json.NET writes the Tuple as Item1 (mode) and Item2 (list), the shape the
            // constructor reads back.
            Tuple<ScannerDefines.ScannerModes, List<Scanner>> database = new Tuple<ScannerDefines.ScannerModes, List<Scanner>>(GlobalExitMode, _scanners);

            try
            {
                // Pass the filepath and filename to the StreamWriter Constructor
                using (StreamWriter file = File.CreateText(file_name))
                { 
                    string json = JsonConvert.SerializeObject(database, Formatting.Indented);
                    await file.WriteAsync(json);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception saving database. " + e.Message);
            }

        }

        /// <summary>
        /// With no match, returns a new empty Scanner rather than null; that object is not added to
        /// the list.
        /// </summary>
        public Scanner FindScanner(Guid guid)
        {
            Scanner result = _scanners.Find(s => s.guid == guid);
            if (result == null)
            {
                result = new Scanner();
            }
            return result;
        }

    }
}
