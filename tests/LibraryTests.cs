/*
 * Unit tests of library pieces that run without the service: config load and save, the
 * caret-delimited launch package string, the scanner event XML readers, the \x escape decoder and
 * the firmware part comparison. Each test class instance snapshots ServerConfig.xml through
 * KeptConfig when it is built and restores it on Dispose, so the config test can overwrite the
 * real file. Test parallelization is turned off for the whole assembly because these tests and the
 * service fixture share that one file and the service's fixed ports.
 */
using System.IO;
using RaptorCommon;
using RaptorService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests : System.IDisposable
    {
        /// <summary>
        /// A field initializer, so the snapshot is taken when xUnit builds the instance for a test,
        /// before the test body rewrites the file.
        /// </summary>
        private readonly KeptConfig _config = new KeptConfig();

        public void Dispose() { _config.Dispose(); }

        [Fact]
        public void ConfigLoadFillsMissingElementsAndSaveKeepsValues()
        {
            string file = Path.Combine(ConfigManager.GetProgramDataPath(), "ServerConfig.xml");
            Directory.CreateDirectory(ConfigManager.GetProgramDataPath());
            // Only two elements are written. The asserts below expect LoadConfig to succeed and
            // fill in the rest from defaults, for example ResetDelay 1000 and GlobalExitMode NONE.
            File.WriteAllText(file, "<?xml version=\"1.0\"?><ConfigInfo><ServerPort>9123</ServerPort><Debug>MockDevice</Debug></ConfigInfo>");
            var mgr = new ConfigManager();
            Assert.True(mgr.LoadConfig());
            Assert.Equal("9123", mgr.config.ServerPort);
            Assert.Equal(1000, mgr.config.ResetDelay);
            Assert.Equal("NONE", mgr.config.GlobalExitMode);
            Assert.True(mgr.config.ForceSNAPIOnConnect);

            // Saving and then loading into a fresh manager checks that the changed value and the
            // port read from the file both reach the saved file.
            mgr.config.TiffToPng = true;
            mgr.SaveConfig();
            var again = new ConfigManager();
            again.LoadConfig();
            Assert.True(again.config.TiffToPng);
            Assert.Equal("9123", again.config.ServerPort);

            // With unparsable content, LoadConfig is expected to return false and leave the
            // default port 8090 in place of the 9123 loaded before.
            File.WriteAllText(file, "not xml");
            Assert.False(again.LoadConfig());
            Assert.Equal("8090", again.config.ServerPort);

            // A first run writes the defaults; a save that cannot be written is not passed over.
            File.Delete(file);
            Assert.True(new ConfigManager().LoadConfig());
            Assert.Contains("<ServerPort>8090</ServerPort>", File.ReadAllText(file));
            // The private path is set by reflection to a file inside a directory named after the
            // config file plus .missing, which nothing creates, so writing there must fail.
            typeof(ConfigManager).GetField("_XMLFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(again, Path.Combine(file + ".missing", "ServerConfig.xml"));
            Assert.ThrowsAny<IOException>(() => again.SaveConfig());
        }

        [Fact]
        public void LaunchPackageStringRoundTrips()
        {
            // ToString joins the fields with ^ and writes ProgramDirectory twice, giving five
            // fields that end with the enum name.
            var package = new LaunchPackage { ProgramDirectory = "dir", ProgramName = "setup.exe", Arguments = "/s", PackageType = LaunchPackage.PackageTypes.UpdateInstall };
            string text = package.ToString();
            Assert.Equal("dir^dir^setup.exe^/s^UpdateInstall", text);
            var parsed = new LaunchPackage(text.Split(LaunchPackage.PackageDelimiter));
            Assert.Equal("setup.exe", parsed.ProgramName);
            Assert.Equal(LaunchPackage.PackageTypes.UpdateInstall, parsed.PackageType);
            // Lowercase updateinstall does not match the enum name and falls back to Unknown.
            Assert.Equal(LaunchPackage.PackageTypes.Unknown, new LaunchPackage(new[] { "a", "b", "c", "d", "updateinstall" }).PackageType);
            // A one-element array does not throw and leaves ProgramName null.
            Assert.Null(new LaunchPackage(new[] { "a" }).ProgramName);
        }

        [Fact]
        public void XmlHelpersReadScannerEventXml()
        {
            // The spaces around DS3608 are expected to be trimmed by GetModelNumber.
            string xml = "<outArgs><scannerID>3</scannerID><arg-xml><scanners><scanner type=\"SNAPI\"><modelnumber> DS3608 </modelnumber>"
                + "<serialnumber>1234</serialnumber><GUID>ABC</GUID></scanner></scanners><status>0</status><opcode>5001</opcode></arg-xml></outArgs>";
            uint id;
            Assert.True(XML.GetID(xml, out id));
            Assert.Equal(3u, id);
            Assert.Equal("DS3608", XML.GetModelNumber(xml));
            Assert.Equal("1234", XML.GetSerialNumber(xml));
            Assert.Equal("SNAPI", XML.GetType(xml));
            Assert.Equal("5001", XML.GetOpCode(xml));
            Assert.Equal(0, XML.GetStatus(xml));
            // The expected value is longer than the GUID element's text ABC, so this pins
            // GetGuid's exact output rather than the element itself.
            Assert.Equal("ABC00000000000007852290676ece2d7", XML.GetGuid(xml));
            // A document without scannerID makes GetID return false, and empty input to
            // GetInnerXml gives an empty string rather than an exception.
            Assert.False(XML.GetID("<outArgs/>", out id));
            Assert.Equal("", XML.GetInnerXml("", "scannerID"));
        }

        [Fact]
        public void XModeEscapesDecode()
        {
            // The two hex digits after \x, here 41, become the character A, and the rest of the
            // text is kept.
            Assert.Equal("A-B", StringHelper.ReplaceHexWithUnicode(@"\x41-B"));
            // A trailing \x with no digits after it is left as it is.
            Assert.Equal(@"ab\x", StringHelper.ReplaceHexWithUnicode(@"ab\x"));
            // Non-hex characters after \x make the call throw, and any exception type passes.
            Assert.ThrowsAny<System.Exception>(() => StringHelper.ReplaceHexWithUnicode(@"\xZZ"));
        }

        [Fact]
        public void ReleasePartsCompareScannerFirmware()
        {
            // A GUID-named folder under temp holds one firmware .DAT file and one unrelated file.
            string dir = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "PAADJC06S00-002-R03.DAT"), "");
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "");
            var parts = new PartList(dir);
            // The folder is deleted before any comparison, so the results below depend only on
            // what the PartList constructor read.
            Directory.Delete(dir, true);
            // Against the known part 002-R03, the middle number decides first: 001-R09 is older
            // and 003-R00 is newer, and within 002, R01 is older. 003-D09 is expected to be older
            // despite its higher middle number, and another part family gives UNKNOWN.
            Assert.Equal(ScannerRevCompare.SAME_REV, parts.ComparePart("PAADJC06S00-002-R03"));
            Assert.Equal(ScannerRevCompare.OLDER_REV, parts.ComparePart("PAADJC06S00-002-R01"));
            Assert.Equal(ScannerRevCompare.OLDER_REV, parts.ComparePart("PAADJC06S00-001-R09"));
            Assert.Equal(ScannerRevCompare.OLDER_REV, parts.ComparePart("PAADJC06S00-003-D09"));
            Assert.Equal(ScannerRevCompare.NEWER_REV, parts.ComparePart("PAADJC06S00-003-R00"));
            Assert.Equal(ScannerRevCompare.UNKNOWN, parts.ComparePart("PAADSC49S00-001-R00"));
            // DS3608 maps to the file of the PAADJC06 family found in the folder.
            Assert.EndsWith("PAADJC06S00-002-R03.DAT", parts.GetFilePath(ScannerModels.DS3608));
        }
    }
}
