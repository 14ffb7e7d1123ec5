/*
 * Locates the product's data and install folders and loads and saves ConfigInfo settings in
 * ServerConfig.xml under the common application data folder. The path helpers join a short company
 * name, read from an assembly attribute, with the fixed folder name. The install path is read from
 * the registry once and cached in a static field. Callers create an instance and call LoadConfig
 * to fill the public config field; the instance methods that read config depend on that. A static
 * lock keeps file reads and writes in this process from overlapping.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using RaptorService;

namespace RaptorCommon
{
    public class ConfigManager
    {
        // Paths for storing config files
        private string _XMLFile = Path.Combine(ConfigManager.GetProgramDataPath(), "ServerConfig.xml");
        /// <summary>
        /// The last folder name in both the ProgramData path and the fallback Program Files path.
        /// </summary>
        const string progdata_folder = "Weblink PC";

        /// <summary>
        /// Contains all the Weblink Server Settings
        /// </summary>
        public ConfigInfo config;
        /// <summary>
        /// Used for lookup when Program files directory is not found.
        /// </summary>
        static string reg_filepath;

        /// <summary>
        /// Static, so it is shared by every ConfigManager instance in the process. It serializes
        /// the read in LoadConfig against the write in SaveConfig, but only within this process.
        /// </summary>
        static object ServerConfigAccessLock = new Object();

        /// <summary>
        /// Looks on the assembly that contains this code, not on the calling program's assembly,
        /// and returns "" when the attribute is absent instead of calling the selector.
        /// </summary>
        public static string GetAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
        {
            T attribute =
              (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return attribute == null ? "" : value(attribute);
        }

        public static string GetCompanyShort()
        {
            return GetAssemblyAttribute<AssemblyCompanyShortAttribute>(
              a => a.Company);
        }

        public static string GetProductName()
        {
            return GetAssemblyAttribute<AssemblyProductAttribute>(
              a => a.Product);
        }

        /// <summary>
        /// For example, a company short name "Acme" gives CommonApplicationData\Acme\Weblink PC. An
        /// empty company name drops out of Path.Combine, leaving CommonApplicationData\Weblink PC.
        /// </summary>
        public static string GetProgramDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetCompanyShort(), progdata_folder);
        }

        /// <summary>
        /// The registry is read only while the cached value is empty. After that, every call
        /// returns the same string for the life of the process.
        /// </summary>
        public static string GetProductFilePath()
        {
            if (String.IsNullOrEmpty(reg_filepath))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\" + GetCompanyShort() + "\\Weblink PC"))
                {
                    if (key != null)
                    {
                        object o = key.GetValue("InstallRoot");
                        // A value that is not a string becomes null through "as", so the Program
                        // Files fallback below is used.
                        if (o != null)
                            reg_filepath = o as string;
                    }
                }
                if (String.IsNullOrEmpty(reg_filepath))
                {
                    reg_filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), GetCompanyShort(), progdata_folder);
                }
            }
            return reg_filepath;
        }

        /// <summary>
        /// Reads the registry on every call, with no caching. The config field must already be set,
        /// normally by LoadConfig, or the fallback line fails.
        /// </summary>
        public string GetUpdateURL()
        {
            string ret_val = "";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\" + GetCompanyShort() + "\\Weblink PC"))
            {
                if (key != null)
                {
                    object o = key.GetValue("UpdateURL");
                    if (o != null)
                        ret_val = o as string;
                }
            }
            if (String.IsNullOrEmpty(ret_val))
                ret_val = config.UpdateConfig;
            return ret_val;
        }

        public string GetUploadDirectory()
        {
            string path = "";
            if (config.FileUploadDirectory.Contains("\\"))
            {
                path = config.FileUploadDirectory;
            }
            else
            {
                path = Path.Combine(GetProgramDataPath(), config.FileUploadDirectory);
            }
            // verify the directory is there
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Loads the configuration file. If no file it creates one and saves the current config settings
        /// </summary>
        /// <returns></returns>
        public bool LoadConfig()
        {
            // An existing config is kept rather than replaced, so when the file is missing the
            // save below writes those in-memory settings.
            if (config == null)
            {
                config = new ConfigInfo();
            }
            XmlSerializer serializer = new XmlSerializer(typeof(ConfigInfo));
            bool configLoaded = false;
            // if the config file does not exist build one with current settings
            if (!File.Exists(_XMLFile))
            {
                if (!Directory.Exists(ConfigManager.GetProgramDataPath()))
                {
                    Directory.CreateDirectory(ConfigManager.GetProgramDataPath());
                }
                // On first run this writes the defaults, so the read below always has a file to
                // parse. An error while writing propagates out of LoadConfig.
                SaveConfig();
            }
            // deserialize the file if it exists
            if (File.Exists(_XMLFile))
            {
                configLoaded = false;
                try
                {
                    lock (ServerConfigAccessLock)
                    {
                        using (TextReader reader = new StreamReader(_XMLFile))
                        {
                            config = serializer.Deserialize(reader) as ConfigInfo;
                            reader.Close();
                        }
                    }
                    configLoaded = true;
                }
                catch (Exception ex)
                {
                    // A file that cannot be parsed is left on disk untouched. The defaults are
                    // used in memory only, and the method returns false.
                    config = new ConfigInfo();
                }
            }
            else
            {
                // Reached only if the file still does not exist after the save attempt.
                return false;
            }
            return configLoaded;
        }

        /// <summary>
        /// Saves the configuration settings to file.
        /// </summary>
        public void SaveConfig()
        {
            // only save if we have a valid config
            if (config != null)
            {
                lock (ServerConfigAccessLock)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ConfigInfo));
                    try
                    {
                        // Overwrites the whole file; a failure partway can leave it truncated, and
                        // the error goes on to the caller.
                        using (TextWriter writer = new StreamWriter(_XMLFile))
                        {
                            serializer.Serialize(writer, config);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
