/*
 * Holds channel, serial, frame and display settings in one ChannelCfg object and moves it to and
 * from a YAML file with SharpYaml. GetChannelCfg is the usual entry point: it loads
 * SystemCfg.ProjectCfgFile, falls back to in-code defaults when that file is absent, and sorts the
 * channels. Save stamps the current version strings before writing, and LoadAndSaveAsSystemCfg
 * chains Load and Save to copy another file into the project path. Two static helpers read
 * installed physical memory through WMI and turn text into a rounded double.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using log4net;
using System.IO;
using SharpYaml;
using SharpYaml.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// One entry of ChannelList; ID is the key the list is sorted by after every GetChannelCfg
    /// load.
    /// </summary>
    public class Channel
    {
        public bool Enabled;
        public int ID;
        public string Name;
        public bool BigEndian;
        public bool HasSign;
        public int NumByte;
        public double Scale;
        public double Shift;
        public string Color;
    }

    public class ChannelCfg
    {
        public int FrameTail;

        public System.Collections.Generic.List<Channel> ChannelList = new List<Channel>();

        //serial config
        public SerialInfo SerialCfg = new SerialInfo();

        //frame
        public string FrameHead = "";

        public int BufferedPoints = 1000000;
        public string DataExportFile = "data.csv";

        //display
        public string CanvasBackground = "white";
        public string YBaseLineColor = "Brown";
        public int XAsChannel = -1;
        public int MaxPointsWithValueLabel = SystemCfg.maxPointsWithValueLabel;

        /// <summary>
        /// Multiplies SystemCfg.RefreshUIInterval by 1000 and truncates to int, so 0.05 becomes 50.
        /// </summary>
        public int RefreshUIIntervalMs = (int)(SystemCfg.RefreshUIInterval * 1000);
        public string SoftwareVersion = "";
        public string CfgFileVersion = "";

        //how many bytes wrong before abandon all frame
        public int MaxFrameHeadWrongAllowed = SystemCfg.maxFrameHeadWrongAllowed;
    }

    public class ChannelCfgYamlFile
    {
        public string yamlFile = "";

        public ChannelCfgYamlFile(string aFile)
        {
            yamlFile = aFile;
        }

        public ChannelCfg Load()
        {
            // A missing file is not an error: the caller gets a fresh ChannelCfg with its field
            // defaults plus 8 data bits and 1 stop bit, since those SerialInfo ints would
            // otherwise stay 0.
            if (!File.Exists(yamlFile))
            {
                var dummy = new ChannelCfg();
                dummy.SerialCfg.DataBits = 8;
                dummy.SerialCfg.StopBits = 1;
                return dummy;
            }

            var serializer = new Serializer();
            ChannelCfg cfg;
            using (var reader = new StreamReader(yamlFile))
            {
                cfg = serializer.Deserialize<ChannelCfg>(reader);
            }
            return cfg;
        }
        public void Save(ChannelCfg cfg)
        {
            // Version strings are overwritten on every save, so the file records the versions of
            // the program that last wrote it.
            cfg.CfgFileVersion = SystemCfg.CfgFileVersion;
            cfg.SoftwareVersion = SystemCfg.Version;
            var serializer = new Serializer();
            var ser = serializer.Serialize(cfg);
            File.WriteAllText(yamlFile, ser);
        }
        public void LoadAndSaveAsSystemCfg()
        {
            var cfg = Load();
            // The path is switched only after Load has read the old file, and this object keeps
            // pointing at the project file afterwards.
            yamlFile = SystemCfg.ProjectCfgFile;
            Save(cfg);
        }
        public static ChannelCfg GetChannelCfg()
        {
            // Only logs the missing file; Load below still supplies the default configuration.
            if (!File.Exists(SystemCfg.ProjectCfgFile))
            {
                var _log = LogManager.GetLogger("ChannelCfgYamlFile");
                _log.Info("配置文件 (" + SystemCfg.ProjectCfgFile +") 不存在，将生成缺省配置.");
            }

            var cfgYamlFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
            var channelCfg = cfgYamlFile.Load();

            //sort channels by ID
            // Channels are reordered by ID after every load, whatever order the YAML file lists
            // them in.
            channelCfg.ChannelList = channelCfg.ChannelList.OrderBy(o => o.ID).ToList();

            return channelCfg;
        }

        public static long GetSystemMemory()
        {
            double installedMemory = 0;
            // Sums TotalPhysicalMemory, in bytes, over every Win32_ComputerSystem instance the
            // query returns; a value that fails to parse adds 0.
            using (ManagementObjectSearcher mo = new ManagementObjectSearcher())
            {
                mo.Query = new ObjectQuery("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                using (ManagementObjectCollection results = mo.Get())
                {
                    foreach (ManagementObject mob in results)
                    {
                        using (mob)
                        {
                            installedMemory += SafeToDouble(mob["TotalPhysicalMemory"].ToString(), 6);
                        }
                    }
                }
            }
            return (long)installedMemory;

        }

        /// <summary>
        /// Returns 0 for null or empty text or when parsing throws; roundPlaces under 100 rounds
        /// the result, a higher value returns it unrounded. Example: "12.3456789" with 6 gives
        /// 12.345679.
        /// </summary>
        public static double SafeToDouble(string originalValue, int roundPlaces)
        {
            try
            {
                if (string.IsNullOrEmpty(originalValue))
                    return 0;
                else if (roundPlaces < 100)
                    return Math.Round(double.Parse(originalValue), roundPlaces);
                else
                    return double.Parse(originalValue);
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
