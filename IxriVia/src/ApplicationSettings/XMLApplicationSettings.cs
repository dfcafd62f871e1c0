/*
 * Keeps a settings document in memory and reads and writes named text values in it. Each value is
 * a <setting name="..."><value>text</value></setting> entry under the first child element of
 * configuration/userSettings. LoadUserSettings must succeed before any Read, Write or Get call,
 * because the document and section fields stay null until then. The typed Write methods store
 * ToString text, the Get methods parse it back, and the overloads that take a default value return
 * it on any failure. SaveUserSettings always writes the whole document to the per-user path.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using IxriVia.Utilities.XML;

namespace IxriVia.ApplicationSettings
{
    /// <summary>
    /// Provides dynamic access to application settings stored in user.config at the specified location.
    /// Settings appear in:
    /// configuration->userSettings
    /// These settings read and written by the .NET applicatoin settings framework
    /// </summary>
    public class XMLApplicationSettings
    {        
        public static XMLApplicationSettings Setup;
        
        XmlDocument xmlDoc;
        /// <summary>
        /// The settings section element, i.e. the first child of userSettings; all lookups and new
        /// entries go under it.
        /// </summary>
        XmlNode userSettings;

        /// <summary>
        /// Takes the first setting element whose name attribute equals name and returns its first
        /// child, expected to be the value element; returns null when no such setting exists.
        /// </summary>
        private XmlNode findValue(string name)
        {
            XmlNode node = XMLHelper.FindNodeWithAttr(userSettings, "setting", "name", name);
            if (node == null)
            {
                return null;
            }
            return node.FirstChild;
        }

        /// <summary>
        /// For a missing name, appends an empty setting with a value child at the end of the
        /// section, so the caller's write fills a new entry.
        /// </summary>
        private XmlNode findOrCreateValue(string name)
        {
            XmlNode valueNode = findValue(name);
            if (valueNode == null)
            {
                // Create nonexistent value
                XmlNode setting = userSettings.AppendChild(xmlDoc.CreateElement("setting"));
                XmlAttribute attrName = xmlDoc.CreateAttribute("name");
                attrName.Value = name;
                setting.Attributes.SetNamedItem(attrName);
                valueNode = setting.AppendChild(xmlDoc.CreateElement("value"));
            }
            return valueNode;
        }

        private void LoadFromFile(string fileName)
        {
            xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external resources, such as DTDs, that the
            // file refers to.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);
            XmlNode configuration = xmlDoc.SelectSingleNode("configuration");
            // A file without configuration or userSettings throws a NullReferenceException here,
            // which the load callers catch to move on to the next file.
            userSettings = configuration.SelectSingleNode("userSettings").FirstChild;
        }

        private void SaveToFile(string fileName)
        {
            xmlDoc.Save(fileName);
        }

        private void LoadDefault()
        {
            try
            {
                // Falls back first to the executable's .config, then to user.config beside the
                // executable; an exception from this last attempt reaches the caller.
                LoadFromFile(Application.ExecutablePath + ".config");
            }
            catch
            {
                LoadFromFile(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\user.config");
            }
        }

        /// <summary>
        /// Returns the user settings path
        /// </summary>
        public static string GetUserSettingsPath()
        {
            // Example: LocalApplicationData\IxriVia\MyApp\ for MyApp.exe, always with a trailing
            // backslash.
            string result = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\";
            result += "IxriVia\\";
            result += Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "\\";
            return result;
        }

        /// <summary>
        /// Returns the full path to user settings
        /// </summary>
        private static string GetUserConfigFileName()
        {
            return GetUserSettingsPath() + "user.config";
        }

        /// <summary>
        /// Tries the per-user user.config, then the files LoadDefault tries; any failure, such as a
        /// missing file or malformed XML, moves on to the next file.
        /// </summary>
        public void LoadUserSettings()
        {
            try
            {
                LoadFromFile(GetUserConfigFileName());
            }
            catch
            {
                LoadDefault();
            }
        }

        public void SaveUserSettings()
        {
            // CreateDirectory builds every missing folder in the path and does nothing if it
            // already exists. Values loaded from the executable's .config are copied to the
            // per-user file on the first save.
            Directory.CreateDirectory(GetUserSettingsPath());
            SaveToFile(GetUserConfigFileName());
        }

        public void WriteString(string name, string value)
        {
            XmlNode node = findOrCreateValue(name);
            node.InnerText = value;
        }

        public void WriteInteger(string name, int value)
        {
            WriteString(name, value.ToString());
        }

        public void WriteBoolean(string name, bool value)
        {
            WriteString(name, value.ToString());
        }

        public void WriteDouble(string name, double value)
        {
            // ToString uses the current culture, so under a culture with a decimal comma 1.5 is
            // stored as "1,5"; GetDouble turns the comma back into a point before parsing.
            WriteString(name, value.ToString());
        }

        public void WritePoint(string name, System.Drawing.Point pt)
        {
            WriteString(name + ".X", pt.X.ToString());
            WriteString(name + ".Y", pt.Y.ToString());
        }

        public bool ReadString(string name, out string value)
        {
            XmlNode node = findValue(name);
            if (node == null)
            {
                value = "";
                return false;
            }
            value = node.InnerText;
            return true;
        }

        public string GetString(string name)
        {
            string result;
            // A missing setting throws here; the overloads that take a default value catch it.
            if (!ReadString(name, out result)) throw new Exception("Value not found");
            return result;
        }

        public bool GetBoolean(string name)
        {
            // Boolean.Parse accepts True or False in any letter case, which matches what
            // WriteBoolean stores.
            return Boolean.Parse(GetString(name));
        }

        public int GetInteger(string name)
        {
            return Int32.Parse(GetString(name));
        }

        public string GetString(string name, string defaultValue)
        {
            string result;
            if (ReadString(name, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Any failure, either a missing entry or text that does not parse, returns defaultValue.
        /// </summary>
        public bool GetBoolean(string name, bool defaultValue)
        {
            try
            {
                return GetBoolean(name);
            }
            catch { return defaultValue; }
        }

        public int GetInteger(string name, int defaultValue)
        {
            try
            {                
                return GetInteger(name);
            }
            catch { return defaultValue; }
        }

        public double GetDouble(string name, double defaultValue)
        {
            try
            {
                // Здесь нужно всегда использовать точку, 
                // поэтому явно передаю информацию о культуре
                return Double.Parse(GetString(name).Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return defaultValue; }
        }

        public System.Drawing.Point GetPoint(string name, System.Drawing.Point defaultValue)
        {
            try
            {
                // A point is read from the two entries name.X and name.Y; if either is missing or
                // not an integer, the whole default point is returned.
                return new System.Drawing.Point(GetInteger(name + ".X"), GetInteger(name + ".Y"));
            }
            catch { return defaultValue; }
        }
    }
}
