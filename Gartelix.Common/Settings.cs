/*
 * Keeps string and integer values by section and key in an XML document that mirrors one file. The
 * constructor loads the file or starts an empty settings root in memory. Reads walk the tree
 * through FindChild. Every save or delete edits the tree and then rewrites the whole file through
 * Save, which creates the folder when needed. Nothing reaches disk until the first change.
 */
using System.IO;
using System.Xml;

namespace Gartelix.Common
{
    /// <summary>
    /// Values kept by section and key in one XML file:
    /// &lt;settings&gt;&lt;section name=".."&gt;&lt;setting key=".." value=".." /&gt;&lt;/section&gt;&lt;/settings&gt;.
    /// Each save or delete writes the file at once. A missing file, section or key gives the
    /// default.
    /// </summary>
    public class Settings
    {
        private string mFileName;
        private XmlDocument mDocument = new XmlDocument();

        /// <summary>
        /// The file is fileName inside the folder path; an empty path leaves fileName as it is.
        /// </summary>
        public Settings(string path, string fileName)
        {
            // Path.Combine returns fileName unchanged when it is already rooted, so a full path in
            // fileName ignores the folder argument.
            mFileName = Path.Combine(path, fileName);
            if (File.Exists(mFileName))
            {
                mDocument.Load(mFileName);
            }
            else
            {
                // This root exists only in memory until a save; the other methods rely on
                // DocumentElement being non-null from here on.
                mDocument.AppendChild(mDocument.CreateElement("settings"));
            }
        }

        /// <summary>
        /// The section's keys and values as rows of [key, value]; no rows for a missing section.
        /// </summary>
        public string[,] GetSettingAll(string section)
        {
            XmlElement sectionElement = FindChild(mDocument.DocumentElement, "section", "name", section);
            if (sectionElement == null)
            {
                // The array has zero rows but still two columns, so callers can read GetLength(0)
                // and index by column without a null check.
                return new string[0, 2];
            }

            // GetElementsByTagName searches all descendants in document order, so rows follow the
            // order in which keys were first added, as the Theme then Count check in the tests
            // shows.
            XmlNodeList settings = sectionElement.GetElementsByTagName("setting");
            string[,] results = new string[settings.Count, 2];
            for (int i = 0; i < settings.Count; i++)
            {
                results[i, 0] = ((XmlElement)settings[i]).GetAttribute("key");
                results[i, 1] = ((XmlElement)settings[i]).GetAttribute("value");
            }
            return results;
        }

        public string GetSettingStr(string section, string key, string defaultValue)
        {
            // FindChild returns null for a null parent, so a missing section falls through to a
            // null setting and the default. A setting element without a value attribute returns an
            // empty string, not the default.
            XmlElement setting = FindChild(FindChild(mDocument.DocumentElement, "section", "name", section), "setting", "key", key);
            if (setting == null)
            {
                return defaultValue;
            }
            return setting.GetAttribute("value");
        }

        public int GetSettingInt(string section, string key, int defaultValue)
        {
            int value;
            // Passing null as the default makes a missing key fail TryParse; a non-numeric value
            // also falls back, e.g. "dark" read with default 5 returns 5.
            if (int.TryParse(GetSettingStr(section, key, null), out value))
            {
                return value;
            }
            return defaultValue;
        }

        public void SaveSettingStr(string section, string key, string value)
        {
            XmlElement sectionElement = FindChild(mDocument.DocumentElement, "section", "name", section);
            if (sectionElement == null)
            {
                sectionElement = mDocument.CreateElement("section");
                sectionElement.SetAttribute("name", section);
                mDocument.DocumentElement.AppendChild(sectionElement);
            }

            XmlElement setting = FindChild(sectionElement, "setting", "key", key);
            if (setting == null)
            {
                setting = mDocument.CreateElement("setting");
                setting.SetAttribute("key", key);
                sectionElement.AppendChild(setting);
            }
            // An existing key is overwritten in place, so each key appears once per section.
            setting.SetAttribute("value", value);
            Save();
        }

        public void SaveSettingInt(string section, string key, int value)
        {
            SaveSettingStr(section, key, value.ToString());
        }

        public void DeleteKey(string section, string key)
        {
            XmlElement setting = FindChild(FindChild(mDocument.DocumentElement, "section", "name", section), "setting", "key", key);
            if (setting != null)
            {
                // Only the setting element goes; its section element stays in the file even when
                // it becomes empty.
                setting.ParentNode.RemoveChild(setting);
                Save();
            }
        }

        private static XmlElement FindChild(XmlElement parent, string elementName, string attributeName, string attributeValue)
        {
            if (parent != null)
            {
                foreach (XmlNode node in parent.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    // Only direct children are checked and the first match wins. GetAttribute
                    // gives an empty string for a missing attribute, so an empty attributeValue
                    // matches elements that lack the attribute.
                    if (element != null && element.Name == elementName && element.GetAttribute(attributeName) == attributeValue)
                    {
                        return element;
                    }
                }
            }
            return null;
        }

        private void Save()
        {
            // GetFullPath resolves a relative file name against the current directory, and
            // CreateDirectory does nothing when the folder already exists.
            string folder = Path.GetDirectoryName(Path.GetFullPath(mFileName));
            Directory.CreateDirectory(folder);
            mDocument.Save(mFileName);
        }
    }
}
