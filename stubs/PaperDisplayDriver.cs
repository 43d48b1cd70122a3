// Stand-in for the paper display panel's driver, which cannot be had here. Its state is a plain XML
// file, at the path in PAPERDISPLAY_DEVICE or else paperdisplay-device.xml in the temp folder, made
// with factory values when missing. A person edits the file to stand for other hardware or for a
// change made outside the plug-in.
using System;
using System.IO;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.PaperDisplay;

namespace PaperDisplayDriver
{
    public class DriverState
    {
        private static readonly XmlSerializer Xml = new XmlSerializer(typeof(DriverState));
        private static readonly object FileLock = new object();

        public bool AutoSupported = true;
        public bool ManualSupported = true;
        public bool AutoMode;
        public bool AutoPreferred;
        public int ManualMode = 1;
        public int ColorTemperature = 5000;
        public int MinColorTemperature = 2700;
        public int MaxColorTemperature = 6500;
        public int MonitorCount = 1;
        public SettingList ManualList = FactoryList();
        public SettingList FactoryManualList = FactoryList();

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PAPERDISPLAY_DEVICE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "paperdisplay-device.xml") : path;
            }
        }

        public static DriverState Read()
        {
            lock (FileLock)
            {
                if (!File.Exists(FilePath))
                {
                    new DriverState().Write();
                }
                using (StreamReader file = new StreamReader(FilePath))
                {
                    return (DriverState)Xml.Deserialize(file);
                }
            }
        }

        public void Write()
        {
            lock (FileLock)
            {
                using (StreamWriter file = new StreamWriter(FilePath))
                {
                    Xml.Serialize(file, this);
                }
            }
        }

        private static SettingList FactoryList()
        {
            SettingList list = new SettingList();
            list.Items.Add(new Setting { key = "1", value = "6500" });
            list.Items.Add(new Setting { key = "2", value = "5000" });
            list.Items.Add(new Setting { key = "3", value = "4000" });
            return list;
        }
    }
}
