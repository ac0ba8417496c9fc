#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

using EM.Common.Logger;

#endregion

namespace EM.Common
{
    /// <summary>
    /// What the host and its installer share: paths, switches, config reads and the log.
    /// </summary>
    public static class AppHostSupport
    {
        public static HostLogger hostLogger { get; private set; }

        public static void CreateHostLogger(string name)
        {
            hostLogger = new HostLogger(name);
        }

        /// <summary>
        /// Splits the path of asm (null: the entry assembly) into its folder, its name without
        /// extension, its file name, and the path of its config file.
        /// </summary>
        public static void SplitExecPath(Assembly asm, ref string dir, ref string name, ref string file, ref string configPath)
        {
            string path = (asm ?? Assembly.GetEntryAssembly()).Location;

            dir         = Path.GetDirectoryName(path);
            name        = Path.GetFileNameWithoutExtension(path);
            file        = Path.GetFileName(path);
            configPath  = path + ".config";
        }

        /// <summary>
        /// Reads the switches -console, -install, -uninstall, -service, -config:path and
        /// -param:text, with '-' or '/' in front, in any case and order.
        /// </summary>
        public static void ArgSplit(string[] args, ref bool console, ref bool install,
                                    ref bool uninstall, ref bool service,
                                    ref string installParameters, ref string externalConfigPath)
        {
            foreach (string arg in args)
            {
                if (arg.Length < 2 || (arg[0] != '-' && arg[0] != '/')) continue;

                string value = arg.Substring(1);
                string name = value.ToLower();

                if (name == "console") console = true;
                else if (name == "install") install = true;
                else if (name == "uninstall") uninstall = true;
                else if (name == "service") service = true;
                else if (name.StartsWith("config:")) externalConfigPath = value.Substring("config:".Length);
                else if (name.StartsWith("param:")) installParameters = value.Substring("param:".Length);
            }
        }

        /// <summary>
        /// Reads key from the given section of the config file. Found: value is its value and the
        /// result is true. Missing: value is defaultValue. File missing or unreadable: value stays.
        /// </summary>
        public static bool GetFromAppConfig(string section, string key, string defaultValue, ref string value, string configPath)
        {
            List<string> values = ReadEntries(section, key, configPath);
            if (values == null) return false;

            value = values.Count > 0 ? values[0] : defaultValue;
            return values.Count > 0;
        }

        /// <summary>
        /// Adds the value of every entry of key in the given section to values.
        /// </summary>
        public static bool GetFromAppConfig(string section, string key, string defaultValue, ref List<string> values, string configPath)
        {
            List<string> found = ReadEntries(section, key, configPath);
            if (found == null) return false;

            values.AddRange(found);
            return found.Count > 0;
        }

        internal static XmlDocument LoadConfig(string configPath)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(configPath);
            }
            catch (Exception)
            {
                return null;
            }
            return doc;
        }

        private static List<string> ReadEntries(string section, string key, string configPath)
        {
            XmlDocument doc = LoadConfig(configPath);
            if (doc == null) return null;

            List<string> values = new List<string>();
            foreach (XmlElement entry in doc.SelectNodes("/configuration/" + section + "/add"))
            {
                if (entry.GetAttribute("key") == key) values.Add(entry.GetAttribute("value"));
            }
            return values;
        }

        /// <summary>
        /// Hands the log's file definition and base folder to register (Logging.RegLog).
        /// </summary>
        public static void InitSupport(FileDefParameters def, string baseDir, Logging.RegisterSupport register)
        {
            register(def, baseDir);
        }

        public static void CleanUp()
        {
            SingletonT<Logging>.Instance.Close();
        }
    }//C
}//NS
