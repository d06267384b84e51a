/*
 * Reads logging settings once, at construction, from an XML file at a fixed path, and exposes the
 * log path, an on/off flag and a retention day count. updateLogpath rewrites the Filename element
 * in that same file.
 */
namespace ASignClientAvalonia.Classes
{
    using System;
    using System.Xml.Linq;

    class ConfigFile
    {
        private string configFilePath = "/etc/solvidor/asignclient/config";
        public string logpath { get; private set; }
        private string rootName = "a_sign_Client";
        public int deleteDays { get; private set; }
        public bool isLoggingEnabled { get; private set; }

        public ConfigFile()
        {
            this.parseValues();
        }

        private void parseValues()
        {
            try {
                // The document root must contain the a_sign_Client element; the Trace settings sit
                // under it.
                XElement root = XDocument.Load(this.configFilePath).Root.Element(rootName);
                XElement trace = root.Element("Trace");

                // Missing elements cast to null and take these defaults: LogLevel 0 switches
                // logging off, Filename becomes "." and deleteDays becomes -1. For example,
                // LogLevel 2 enables logging.
                int logLvl = (int?)trace?.Element("LogLevel") ?? 0;
                this.logpath = (string)trace?.Element("Filename") ?? ".";
                int logMode = (int?)trace?.Element("LogMode") ?? 1;

                this.isLoggingEnabled = logLvl > 0;
                bool loginFlag = (bool?)root.Element("SetLoginFlag") ?? false;

                // Any exception leaves properties not yet assigned at null, 0 or false.
                this.deleteDays = (int?)root.Element("DeleteLogfilesAfterXDays") ?? -1;
            } catch (Exception)
            {
            }
        }

        public void updateLogpath(string newLogpath)
        {
            try {
                XDocument document = XDocument.Load(this.configFilePath);
                XElement root = document.Root.Element(rootName);
                XElement trace = root.Element("Trace");

                var xmlLogpath = trace?.Element("Filename");
                // Without a Filename element nothing changes, but the file is still saved.
                xmlLogpath?.SetValue(newLogpath);

                document.Save(configFilePath);
            } catch (Exception)
            {
            }
        }
    }
}
