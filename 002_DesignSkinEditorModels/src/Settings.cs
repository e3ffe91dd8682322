/*
 * Keeps application settings as string key/value pairs in one shared instance, read from an XML
 * file under the common application data folder and written back to it. Construction reads the
 * file if it exists, then adds defaults for the three known keys, so those keys are always present
 * afterwards. Callers read and write through the indexer, then call Save directly or wrap changes
 * in BeginTransaction and Commit, which puts back the earlier values when saving fails. Load and
 * save failures are caught and kept in LastException rather than thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace DesignSkinEditor.Models
{
    public class Settings
    {
        #region Constants

        /// <summary>
        /// Joined with a vendor subfolder of CommonApplicationData in the constructor to form the
        /// full file path.
        /// </summary>
        private const string SettingsFileName = "DesignSkinSettings.xml";
        private const string XmlRoot = "DesignSkinSettings";
        private const string XmlItem = "Item";
        private const string XmlItemKey = "key";

        /// <summary>
        /// Key names for use with the indexer; the first three receive default values in Verify.
        /// </summary>
        public const string ScriptsPath = "ScriptsPath";
        public const string SameCSSClasses = "SameCssClasses";
        public const string BackupSkinBeforeDeletion = "BackupSkinBeforeDeletion";
        public const string SkinsDirectoryName = "SKINS";
        #endregion

        private static Settings _singleSettings;

        public static Settings GetInstance()
        {
            // Built on the first call and reused by every later call.
            return _singleSettings ?? (_singleSettings = new Settings());
        }

        private readonly string _strSettingsFilePath = string.Empty;
        private Hashtable _settingsValues = new Hashtable();
        /// <summary>
        /// Snapshot taken by BeginTransaction and put back by Commit when Save fails.
        /// </summary>
        private Hashtable _backupValues = new Hashtable();
        private bool _isTransaction;

        private Settings()
        {
            _strSettingsFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Syvonix\\" + SettingsFileName;

            if (File.Exists(_strSettingsFilePath))
            {
                LoadFromFile();
            }

            // Runs whether or not loading happened or succeeded, so the defaults are filled in
            // either way.
            Verify();
        }

        private void LoadFromFile()
        {
            // Starting from an empty table means a failed or rejected load leaves only the
            // defaults that Verify adds.
            _settingsValues = new Hashtable();
            var xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.Load(_strSettingsFilePath);
            }
            catch (Exception ex)
            {
                LastException = ex;
                return;
            }

            if (xmlDoc.DocumentElement != null && xmlDoc.DocumentElement.Name != XmlRoot)
            {
                LastException = new Exception("The root node of the settings xml file is not correct");
                return;
            }

            // Only Item children with a key attribute are kept, and the first item for a repeated
            // key wins; the stored value is the node's inner text, with XML entities already
            // decoded by XmlDocument.
            for (var i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; i++)
            {
                var xmlNode = xmlDoc.DocumentElement.ChildNodes[i];

                if (xmlNode.Name != XmlItem)
                    continue;
                if (xmlNode.Attributes == null)
                    continue;
                if (xmlNode.Attributes[XmlItemKey] == null)
                    continue;

                if (xmlNode.Attributes == null)
                    continue;
                if (_settingsValues.ContainsKey(xmlNode.Attributes[XmlItemKey].Value))
                    continue;
                if (xmlNode.Attributes != null)
                    _settingsValues.Add(xmlNode.Attributes[XmlItemKey].Value, xmlNode.InnerText);
            }
        }

        private void Verify()
        {
            if (!_settingsValues.ContainsKey(ScriptsPath))
            {
                // For example, a base directory of C:\App\ gives C:\App\Scripts\.
                _settingsValues.Add(ScriptsPath, GetCurrentDirectory() + "Scripts\\");
            }

            if (!_settingsValues.ContainsKey(SameCSSClasses))
            {
                _settingsValues.Add(SameCSSClasses, bool.FalseString);
            }

            if (!_settingsValues.ContainsKey(BackupSkinBeforeDeletion))
            {
                _settingsValues.Add(BackupSkinBeforeDeletion, bool.TrueString);
            }
        }

        private string GetCurrentDirectory()
        {
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;

            // Ensures the result ends in a backslash so folder names can be appended directly.
            if (currentDir.Substring(currentDir.Length - 1, 1) != "\\")
            {
                currentDir += "\\";
            }

            return currentDir;
        }

        public string this[string key]
        {
            get
            {
                // An unknown key gives null instead of throwing.
                return !_settingsValues.ContainsKey(key) ? null : _settingsValues[key].ToString();
            }

            set
            {
                // Adds or overwrites, so keys beyond the known constants can also be stored and
                // saved.
                if (!_settingsValues.ContainsKey(key))
                {
                    _settingsValues.Add(key, value);
                }
                else
                {
                    _settingsValues[key] = value;
                }
            }
        }

        public Exception LastException { get; private set; }

        public bool Save()
        {
            // Validate may also append a trailing backslash to ScriptsPath before anything is
            // written.
            if (!Validate())
            {
                return false;
            }

            var sbContent = new StringBuilder();
            sbContent.Append("<" + XmlRoot + ">");

            // Hashtable enumeration order is not defined, so item order in the file may differ
            // between saves.
            foreach (var key in _settingsValues.Keys)
            {
                sbContent.Append("<" + XmlItem + " " + XmlItemKey + "=\"" + key + "\">" + HTMLEncode(_settingsValues[key].ToString()) + "</" + XmlItem + ">");
            }

            sbContent.Append("</" + XmlRoot + ">");

            try
            {
                // The vendor folder is made on the first save, where nothing has made it yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_strSettingsFilePath));
                using (var swFile = new StreamWriter(_strSettingsFilePath, false, Encoding.UTF8))
                {
                    swFile.Write(sbContent.ToString());
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }

            return true;
        }

        private bool Validate()
        {
            var strScriptsPath = this[ScriptsPath];

            if (strScriptsPath.Length == 0)
            {
                LastException = new Exception("The path to the 'Scripts' folder cannot be empty");
                return false;
            }

            if (!Directory.Exists(strScriptsPath))
            {
                LastException = new Exception("Cannot found the folder '" + strScriptsPath + "'");
                return false;
            }

            if (strScriptsPath.Substring(strScriptsPath.Length - 1, 1) != "\\")
            {
                // For example, D:\Scripts becomes D:\Scripts\; the change is stored before Save
                // writes, so it is persisted too.
                this[ScriptsPath] += "\\";
            }

            return true;
        }

        public void BeginTransaction()
        {
            _isTransaction = true;
            // A shallow copy is enough because each value put in the table here is an immutable
            // string.
            _backupValues = (Hashtable)_settingsValues.Clone();
        }

        public bool Commit()
        {
            if (!_isTransaction)
            {
                LastException = new Exception("You must call the method BeginTransaction() before to call the Commit() method");
                return false;
            }

            var result = Save();

            if (!result)
            {
                // Restoring the snapshot also drops the backslash Validate may have added.
                _settingsValues = _backupValues;
            }

            // The transaction ends whether or not saving worked, so the next Commit needs another
            // BeginTransaction.
            _backupValues = new Hashtable();

            _isTransaction = false;

            return result;
        }

        private string HTMLEncode(string text)
        {
            var html = text;
            // Ampersands are parked in a placeholder and become &amp; after the angle brackets are
            // handled; for example, a<b&c becomes a&lt;b&amp;c.
            html = html.Replace("&", "[+espe+]");
            html = html.Replace("<", "&lt;");
            html = html.Replace(">", "&gt;");
            html = html.Replace("[+espe+]", "&amp;");
            return html;
        }
    }
}
