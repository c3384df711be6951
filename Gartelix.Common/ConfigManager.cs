/*
 * A single process-wide instance, created by a private constructor through the static Instance
 * field, gathers the application's configuration. Construction reads the install folder from HKLM
 * and the upgrade key from HKU\.DEFAULT under the registry path named by an app setting. It then
 * builds the per-user application-data path from CompanyName and ProductName and opens a Settings
 * store for UserPrefs.xml, which every Get/Save/Delete method routes to. Most registry-backed
 * properties reopen the key on each access, but ClientID and PrimaryEmail keep a non-empty value,
 * and EmailVerify and PrivateShare keep a true value once read. A separate text field records the
 * server connection status for IsOnline.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Globalization;
using System.Xml.Serialization;

namespace Gartelix.Common
{
    /// <summary>
    /// Under code access security, any code that links to this class must itself hold full trust;
    /// the demand is checked when the caller is compiled, not on every call.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public sealed class ConfigManager
    {
        /// <summary>
        /// Selects the settings store used by the Get/Save/Delete methods. UserPrefsXML is its only
        /// member, so any other value reaches the default branch, which logs and returns the
        /// default or null.
        /// </summary>
        public enum ConfigFile
        {
            UserPrefsXML
        };

        #region Server Status Codes

        /// <summary>
        /// Only the names matter: SetAppServerStatus appends the member name as text, e.g. " -
        /// Delayed", and the numeric values are never stored.
        /// </summary>
        public enum ServerStatus
        {
            Connected = 1,

            // Connection issues
            Disconnected = 2, // Issues while trying to connect..
            Delayed = 3, // There was some error and future connection attempts would be delayed
            Connecting = 4, // Trying to establish a connection
            Resuming = 5, // Trying to connect after getting into offline by some connection issues.
            Maintenance = 6 // When server is in Maintenance State
        };

        #endregion

        /// <summary>
        /// Stays empty unless the constructor finds an UpgradeKey value under HKU\.DEFAULT, or
        /// SetUpgradeKey assigns it.
        /// </summary>
        private string mUpgradeKey = string.Empty;

        /// <summary>
        /// ProductType overwrites this on every read, so this initial value is never returned.
        /// </summary>
        private string mProductType = "Backup";
        private string mProductName = string.Empty;
        private string mCompanyName = string.Empty;
        private string mClientID = string.Empty;
        private string mPrimaryEmail = string.Empty;
        /// <summary>
        /// These public fields are plain in-memory storage; apart from their initial values,
        /// nothing in this class reads or writes them.
        /// </summary>
        public string API_Domain_Url = string.Empty;
        public string Cookie_Name = string.Empty;
        public string Domain_URL = string.Empty;
        public string Video_Tutorial_URL = string.Empty;
        public bool Video_Tutorial_URL_Enabled = false;
        public string Print_URL = string.Empty;
        public bool Print_URL_Enabled = false;
        public string AccountOverviewPage = string.Empty;
        public string AccountDownloadPage = string.Empty;
        public string AccountProfilePage = string.Empty;
        public string AccountSettingsPage = string.Empty;
        public string BackupOverviewPage = string.Empty;
        public string BackupUsersPage = string.Empty;
        public string SharePage = string.Empty;
        public string API_Base_Url = string.Empty;
        public string FaceBook_Login_Url = string.Empty;
        /// <summary>
        /// Defaults to 100 until a caller assigns another count.
        /// </summary>
        public int Max_Return_Count = 100;
        public string Account_Create_Date = string.Empty;
        public string Account_Status = string.Empty;
        /// <summary>
        /// Holds either an empty string or a single " - &lt;ServerStatus name&gt;" suffix, as kept
        /// by SetAppServerStatus and ResetExistingStatus; IsOnline reads it.
        /// </summary>
        private string mServer_Status = string.Empty;

        /// <summary>
        /// Starts null, and nothing in this class fills it, so readers must allow for null.
        /// </summary>
        public string[] ReservedWords = null;
        private string _mPassword = string.Empty;
        private string _mFirstName = string.Empty;
        private string _mLastName = string.Empty;
        private string _mRememberCredentials = string.Empty;
        /// <summary>
        /// FirstName, LastName and RememberCredentials live only in memory; unlike the
        /// registry-backed properties, they are lost when the process ends.
        /// </summary>
        public string FirstName
        {
            get { return _mFirstName; }
            set { _mFirstName = value; }
        }
        public string LastName
        {
            get { return _mLastName; }
            set { _mLastName = value; }
        }
        public string RememberCredentials
        {
            get { return _mRememberCredentials; }
            set { _mRememberCredentials =value; }
        }

        /// <summary>
        /// The setter stores the text as given and skips SetAppServerStatus, so IsOnline and the
        /// Contains checks see whatever string is assigned here.
        /// </summary>
        public string App_Server_Status
        {
            get { return mServer_Status; }
            set { mServer_Status = value; }
        }

        /// <summary>
        /// Cache for GDocsUserName. The PrimaryEmail setter clears it.
        /// </summary>
        private string _primaryUserName = string.Empty;

        /// <summary>
        /// Returns the part of PrimaryEmail before the first '@', e.g. "jo@host" gives "jo"; an
        /// address without '@' is returned whole. A non-empty result is cached, while an empty
        /// email returns empty and is looked up again on the next read.
        /// </summary>
        public string GDocsUserName
        {
            get
            {
                if (!string.IsNullOrEmpty(_primaryUserName))
                {
                    return _primaryUserName;
                }

                _primaryUserName = PrimaryEmail;

                if (!string.IsNullOrEmpty(_primaryUserName) && _primaryUserName.Contains("@"))
                {
                    _primaryUserName = _primaryUserName.Substring(0, _primaryUserName.IndexOf('@'));
                }

                return _primaryUserName;
            }
        }

        /// <summary>
        /// MaxStorage, AvailableStorage, UsedStorage and UnlimitSpace are memory-only; they read 0
        /// or false until a caller sets them.
        /// </summary>
        public ulong MaxStorage
        {
            get
            {
                return mMaxStorage;
            }
            set
            {
                mMaxStorage = value;
            }
        }

        public ulong AvailableStorage
        {
            get
            {
                return mAvailableStorage;
            }
            set
            {
                mAvailableStorage = value;
            }
        }

        public ulong UsedStorage
        {
            get
            {
                return mUsedStorage;
            }
            set
            {
                mUsedStorage = value;
            }
        }

        public bool UnlimitSpace
        {
            get
            {
                return mIsUnlimitSpace;
            }

            set
            {
                mIsUnlimitSpace = value;
            }
        }

        /// <summary>
        /// Read-only view of the HKLM InstallDir value loaded once in the constructor; null if the
        /// key or value was missing or the read failed.
        /// </summary>
        public string InstallDir
        {
            get
            {
                return mApplicationDir;
            }            
        }

        /// <summary>
        /// Builds "&lt;AppData&gt;\&lt;Company&gt;\&lt;Product&gt;\&lt;PrimaryEmail&gt;\instances\"
        /// with a trailing backslash. An empty PrimaryEmail leaves an empty segment, giving
        /// "...\&lt;Product&gt;\\instances\".
        /// </summary>
        public string InstanceDir
        {
            get
            {
                return string.Format(
                    @"{0}\{1}\{2}\{3}\instances\",
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    CompanyName,
                    ProductName,
                    PrimaryEmail);   
            }
        }

        /// <summary>
        /// Upper-cases jobId for both the folder and the file name, e.g. "ab12" gives
        /// "&lt;InstanceDir&gt;\AB12\AB12.xml". A null jobId throws NullReferenceException.
        /// </summary>
        public string PathToInstanceSettings(string jobId)
        {
            string instanceDir = Path.Combine(InstanceDir, jobId.ToUpper());

            return Path.Combine(instanceDir, jobId.ToUpper() + ".xml");
        }

        /// <summary>
        /// Same folder as mAppDataPath but with a trailing backslash; the constructor places
        /// UserPrefs.xml here.
        /// </summary>
        public string UserDataDir
        {
            get
            {
                return string.Format(@"{0}\{1}\{2}\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyName, ProductName);
            }
        }

        /// <summary>
        /// A null fileName returns the folder itself; an empty one also gives the folder, because
        /// Path.Combine ignores an empty second part.
        /// </summary>
        public string PathToUserData(string fileName)
        {
            if (fileName != null)
            {
                return Path.Combine(UserDataDir, fileName);
            }
            return UserDataDir;
        }

        #region PRIVATE METHODS
        /// <summary>
        /// Writes under HKU\.DEFAULT rather than the current user. If the subkey is absent nothing
        /// is written, and OpenSubKey does not create it. Exceptions from opening or writing are
        /// not caught, so they reach the ProductKey setter's caller.
        /// </summary>
        private void SetProductKey(string productKey)
        {
            using (RegistryKey key = Registry.Users.OpenSubKey(@".DEFAULT\" + ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
            {
                if (key != null)
                {
                    key.SetValue("ProductKey", productKey);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Writes SecretKey under HKCU only when the subkey exists; no member of this class reads
        /// the value back.
        /// </summary>
        private void SetSecretKey(string secretKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
            {
                if (key != null)
                {
                    key.SetValue("SecretKey", secretKey);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Persists the id for the ClientID getter; does nothing if the HKCU subkey does not exist,
        /// and does not touch mClientID.
        /// </summary>
        private void SetClientID(string clientID)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
            {
                if (key != null)
                {
                    key.SetValue("ClientID", clientID);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Backs the EmailList setter; writes only to an existing HKCU subkey, with no catch here.
        /// </summary>
        private void SetEmailList(string emailList)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
            {
                if (key != null)
                {
                    key.SetValue("EmailList", emailList);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Shares the HKU\.DEFAULT location with ProductKey.
        /// </summary>
        private void SetUpgradeKey(string upgradeKey)
        {
            using (RegistryKey key = Registry.Users.OpenSubKey(@".DEFAULT\" + ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
            {
                if (key != null)
                {
                    key.SetValue("UpgradeKey", upgradeKey);
                    key.Close();
                }
            }
            // Runs even when the subkey was missing, so UpgradeKey returns the new value for this
            // process; only an exception from the registry call skips it.
            mUpgradeKey = upgradeKey;
        }

        #endregion

        /// <summary>
        /// Private constructor, to prevent instantiation from elsewhere. Loads initialization data from registry,
        /// </summary>
        ConfigManager()
        {
            // The outer catch covers the path and Settings setup below; if either throws,
            // mAppDataPath or mUserPrefsXMLSettings stays null and later calls that use them fail.
            try
            {
                // load initialization data
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    // OpenSubKey opens read-only here; a missing key returns null and leaves
                    // mApplicationDir null.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryBase))     
                    {
                        if(key != null)
                        {
                            // The cast throws InvalidCastException if InstallDir is stored as a
                            // non-string type; the empty catch below absorbs it.
                            mApplicationDir = (string)key.GetValue("InstallDir");
                            key.Close();
                        }
                    }
                }
                catch
                {
                }

                // load initialization data
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    // HKU\.DEFAULT is the default-user hive, so this value is shared by every
                    // account on the machine rather than being per-user.
                    using (RegistryKey key = Registry.Users.OpenSubKey(@".DEFAULT\" + registryBase))
                    {
                        if (key != null)
                        {
                            
                            // A missing value leaves mUpgradeKey at its empty-string default.
                            string upgradeKey = (string)key.GetValue("UpgradeKey");
                            if (upgradeKey != null)
                            {
                                //If the support enable/disable Product upgrade then use that value. 
                                mUpgradeKey = upgradeKey;
                            }                            
                            key.Close();
                        }
                    }
                }
                catch
                {
                }

                // Needs CompanyName and ProductName, which read app settings on first use; same
                // folder as UserDataDir without the trailing separator.
                mAppDataPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), GetAppDataSubDir() );

                // The only Settings object used by the ConfigFile-based methods below; it must
                // exist before any of them is called.
                mUserPrefsXMLSettings = new Settings("", Path.Combine(UserDataDir, "UserPrefs.xml"));
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }


        /// <summary>
        /// Static initialization runs the private constructor once per application domain, on first
        /// use of the type; the constructor catches its own exceptions, so a failure appears as
        /// null fields rather than a type-initialization error.
        /// </summary>
        public static readonly ConfigManager Instance = new ConfigManager();
        #region public methods
        /// <summary>
        /// Returns "&lt;Company&gt;\&lt;Product&gt;" with no trailing separator, for combining with
        /// a base folder.
        /// </summary>
        public string GetAppDataSubDir()
        {
            return CompanyName + "\\" + ProductName;
        }

        /// <summary>
        /// Returns null whenever the install folder was not found, whatever fileName is; a null
        /// fileName returns the folder itself.
        /// </summary>
        public string PathToConfig(string fileName)
        {
            if (fileName != null && mApplicationDir != null)
            {
                return Path.Combine(mApplicationDir, fileName);
            }
            return mApplicationDir;
        }

        // LOAD and SAVE routines
        //
        public string[,] GetSettingAll(ConfigFile settingsFile, string section)
        {
            // Stays null when settingsFile is not UserPrefsXML.
            string[,] results = null;

            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    results = mUserPrefsXMLSettings.GetSettingAll(section);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::GetSettingAll() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }

            return results;
        }

        public string GetSettingStr(ConfigFile settingsFile, string section, string key, string defaultValue)
        {
            // Pre-set to defaultValue so that an unknown settingsFile still returns the caller's
            // default.
            string results = defaultValue;

            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    // Beyond this point the result depends entirely on Settings; this throws
                    // NullReferenceException if the constructor failed to create
                    // mUserPrefsXMLSettings.
                    results = mUserPrefsXMLSettings.GetSettingStr(section, key, defaultValue);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::GetSettingStr() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }

            return results;
        }

        public int GetSettingInt(ConfigFile settingsFile, string section, string key, int defaultValue)
        {
            // Pre-set to defaultValue for the same reason as in GetSettingStr.
            int results = defaultValue;

            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    results = mUserPrefsXMLSettings.GetSettingInt(section, key, defaultValue);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::GetSettingInt() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }

            return results;
        }

        /// <summary>
        /// An unknown settingsFile is only logged; the value is silently not saved.
        /// </summary>
        public void SaveSettingStr(ConfigFile settingsFile, string section, string key, string value)
        {
            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    mUserPrefsXMLSettings.SaveSettingStr(section, key, value);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::SaveSettingStr() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }
        }

        /// <summary>
        /// Same routing as SaveSettingStr, passing the int to the Settings store.
        /// </summary>
        public void SaveSettingInt(ConfigFile settingsFile, string section, string key, int value)
        {
            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    mUserPrefsXMLSettings.SaveSettingInt(section, key, value);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::SaveSettingInt() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }
        }

        /// <summary>
        /// Deletes from the UserPrefs store only; other enum values are logged and ignored.
        /// </summary>
        public void DeleteKey(ConfigFile settingsFile, string section, string key)
        {
            switch (settingsFile)
            {
                case ConfigFile.UserPrefsXML:
                    mUserPrefsXMLSettings.DeleteKey(section, key);
                    break;
                default:
                    DBG.ERROR("### ConfigManager::DeleteKey() - Invalid settingsFile enum - " + settingsFile.ToString());
                    break;
            }
        }

        /// <summary>
        /// Builds a new Settings object on every call, separate from the cached UserPrefs store, so
        /// two calls for the same file return two independent objects.
        /// </summary>
        public Settings GetSettings(string settingsFileName)
        {
            return new Settings("", settingsFileName);
        }

        /// <summary>
        /// A null or empty file returns the base app-data folder; otherwise the name is combined
        /// onto it.
        /// </summary>
        public string AppDataPath(string file)
        {
            string path = mAppDataPath;
            if (file != null && file.Length > 0)
            {
                path = Path.Combine(path, file);
            }
            return path;
        }

        #endregion

        #region SPECIAL PROPERTIES

        /// <summary>
        /// Gets/Sets product code in registry
        /// </summary>
        public string ProductKey
        {
            get
            {
                // The registry is read on every call, with no caching; a missing key, a missing
                // value or any exception gives an empty string, never null.
                string productKey = string.Empty;

                try
                {
                    using (RegistryKey key = Registry.Users.OpenSubKey(@".DEFAULT\" + ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                    {
                        if (key != null)
                        {
                            productKey = (string)key.GetValue("ProductKey");
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (productKey == null)
                {
                    productKey = string.Empty;
                }

                return productKey;
            }
            set
            {
                SetProductKey(value);
            }
        }

        /// <summary>
        /// Gets/Sets whether the email of the user has been verified
        /// </summary>
        public bool EmailVerify {
            // Only a false cached value triggers a registry read; once the field is true it is
            // returned without rereading, even if the registry later says False.
            get
            {
                if (!mEmailVerify)
                {
                    string emailVerify = string.Empty;

                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                        {
                            if (key != null)
                            {
                                emailVerify = (string)key.GetValue("EmailVerify");
                                if (emailVerify == null)
                                {
                                    mEmailVerify = false;
                                }
                                else
                                {
                                    // Convert.ToBoolean accepts "True" or "False" in any case; any
                                    // other text throws FormatException, which the catch turns
                                    // into false.
                                    mEmailVerify = System.Convert.ToBoolean(emailVerify);
                                }

                                key.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        mEmailVerify = false;
                    }
                }

                return mEmailVerify;
            }
            set
            {
                // The setter writes "True" or "False" as text, which the getter's ToBoolean reads
                // back.
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
                    {
                        if (key != null)
                        {
                            key.SetValue("EmailVerify", value.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Updated even if the registry write failed or the key was missing, so the value
                // holds for this process only.
                mEmailVerify = value;
            }
        }

        public string EmailList
        {
            get
            {
                // Read on every call; a missing key, a missing value or an exception all give an
                // empty string.
                string emailList = string.Empty;

                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                    {
                        if (key != null)
                        {
                            emailList = (string)key.GetValue("EmailList");
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (emailList == null)
                {
                    emailList = string.Empty;
                }

                return emailList;
            }
            set
            {
                SetEmailList(value);
            }
        }

        /// <summary>
        /// Gets/Sets client ID of the user 
        /// </summary>
        public string ClientID
        {
            get
            {
                // Once a non-empty id is cached it is never reread, so after the setter writes a
                // different id this getter keeps returning the cached one in this process.
                if (mClientID == string.Empty)
                {
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                        {
                            if (key != null)
                            {
                                mClientID = (string)key.GetValue("ClientID");
                                if (mClientID == null)
                                {
                                    mClientID = string.Empty;
                                }
                                key.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (string.IsNullOrEmpty(mClientID))
                    {
                        // A fresh 36-character GUID string is made when none is stored. If the
                        // HKCU subkey does not exist, SetClientID writes nothing, and each new
                        // process generates a different id.
                        mClientID = System.Guid.NewGuid().ToString();
                        SetClientID(mClientID);
                    }
                }

                return mClientID;
            }
            set
            {
                // Writes the registry only; mClientID is left unchanged.
                SetClientID(value);
            }
        }

        /// <summary>
        /// Starts as the current culture's LCID, e.g. 1033 for en-US, and is returned when the
        /// registry read fails.
        /// </summary>
        int mUILanguage = System.Globalization.CultureInfo.CurrentCulture.LCID;    // UILanguage
        /// <summary>
        /// Gets/Sets the locale of the User in the registry, will be used to match 
        /// the language of the installer and the subsequent user interface.
        /// </summary>
        public int UILanguage
        {
            get
            {
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryBase))
                    {
                        if (key != null)
                        {
                            // The value is stored as a string; when it is missing, the current
                            // LCID is used. Non-numeric text or a non-string value throws, and the
                            // catch keeps the previous field value.
                            mUILanguage = int.Parse((string)key.GetValue("InstalledLanguage", System.Globalization.CultureInfo.CurrentCulture.LCID.ToString()));
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::get_UILanguage() - " + e.Message + e.StackTrace);
                }

                return mUILanguage;
            }
            set
            {
                try
                {
                    mUILanguage = value;
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    // Writing under HKLM with full control usually needs administrative rights. If
                    // the write fails, the field keeps the new value, but the next get overwrites
                    // it from the registry whenever the key is readable.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryBase, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    {
                        if (key != null)
                        {
                            key.SetValue("InstalledLanguage", mUILanguage.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::set_UILanguage() - " + e.Message + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// The field starts true, but the getter's registry default is "False". So a missing value
        /// gives false, and true remains only when the subkey itself is missing or the read fails.
        /// </summary>
        bool mAutoDisplayUI = true;    // AutoDisplayUI
        /// <summary>
        /// Gets/Sets the auto-display UI flag of the User in the registry
        /// </summary>
        public bool AutoDisplayUI
        {
            get
            {
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase))
                    {
                        if (key != null)
                        {
                            mAutoDisplayUI = bool.Parse((string)key.GetValue("AutoDisplayUI", false.ToString()));
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::get_AutoDisplayUI() - " + e.Message + e.StackTrace);
                }

                return mAutoDisplayUI;
            }
            set
            {
                try
                {
                    mAutoDisplayUI = value;
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    {
                        if (key != null)
                        {
                            key.SetValue("AutoDisplayUI", mAutoDisplayUI.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::set_AutoDisplayUI() - " + e.Message + e.StackTrace);
                }
            }
        }

        string mServiceLogPath = string.Empty;    // ServiceLogPath
        /// <summary>
        /// Gets/Sets the path of the service log in the registry
        /// </summary>
        public string ServiceLogPath
        {
            get
            {
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryBase))
                    {
                        if (key != null)
                        {
                            // GetValue has no default here, so a missing value returns null and
                            // the property reads null rather than empty.
                            mServiceLogPath = (string)key.GetValue("ServiceLogPath");
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::get_ServiceLogPath() - " + e.Message + e.StackTrace);
                }

                return mServiceLogPath;
            }
            set
            {
                try
                {
                    // A null value makes SetValue throw ArgumentNullException; it is logged and
                    // the field keeps null until the next get rereads the registry.
                    mServiceLogPath = value;
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryBase, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    {
                        if (key != null)
                        {
                            key.SetValue("ServiceLogPath", mServiceLogPath);
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::set_ServiceLogPath() - " + e.Message + e.StackTrace);
                }
            }
        }

        DateTime mToastTime = DateTime.MinValue;
        public DateTime ToastTime
        {
            get
            {
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase))
                    {
                        if (key != null)
                        {
                            // Written with ToString and read with Parse, both using the current
                            // culture; a missing value gives DateTime.MinValue. Text written under
                            // one culture may fail to parse under another, in which case the error
                            // is logged and the last field value is returned.
                            mToastTime = DateTime.Parse((string)key.GetValue("ToastTime", DateTime.MinValue.ToString()));
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::get_ToastTime() - " + e.Message + e.StackTrace);
                }

                return mToastTime;
            }
            set
            {
                try
                {
                    mToastTime = value;
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    {
                        if (key != null)
                        {
                            key.SetValue("ToastTime", mToastTime.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("ConfigManager::set_ToastTime() - " + e.Message + e.StackTrace);
                }
            }
        }

        bool mFirstTimeRun = true;
        public bool FirstTimeRun
        {
            get
            {
                try
                {
                    string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase))
                    {
                        if (key != null)
                        {
                            // A missing value means true, and so does a missing subkey through the
                            // field's initial value. Non-boolean text throws, which the empty
                            // catch absorbs.
                            mFirstTimeRun = bool.Parse((string)key.GetValue("FirstTimeRun", true.ToString()));
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                return mFirstTimeRun;
            }
            // Unlike most setters here, there is no try block, so errors opening or writing the
            // HKCU key reach the caller.
            set
            {
                mFirstTimeRun = value;
                string registryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryBase, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                {
                    if (key != null)
                    {
                        key.SetValue("FirstTimeRun", mFirstTimeRun.ToString());
                        key.Close();
                    }
                }
            }
        }

        public string PrimaryEmail
        {
            get
            {
                // Only an empty field triggers a read, so a non-empty address is cached for the
                // process; an empty or missing value is reread on every call.
                if (mPrimaryEmail == string.Empty)
                {
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                        {
                            if (key != null)
                            {
                                mPrimaryEmail = (string)key.GetValue("PrimaryEmail");
                                if (string.IsNullOrEmpty(mPrimaryEmail))                                
                                {
                                    mPrimaryEmail = string.Empty;
                                }
                                key.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return mPrimaryEmail;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
                    {
                        if (key != null)
                        {
                            // The field changes only when the subkey opened, so with a missing
                            // subkey the old address stays in memory as well.
                            mPrimaryEmail = value;
                            key.SetValue("PrimaryEmail", value);
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Any change of the email clears the cached user name, so GDocsUserName is
                // recomputed from the new address.
                _primaryUserName = string.Empty;
            }

        }

        public bool PrivateShare
        {
            get
            {
                // As with EmailVerify, a true cache is never re-read, and the setter also writes
                // the registry.
                if (!mPrivateShare)
                {
                    string privateShare = string.Empty;

                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"]))
                        {
                            if (key != null)
                            {
                                privateShare = (string)key.GetValue("PrivateShare");
                                if (privateShare == null)
                                {
                                    mPrivateShare = false;                                    
                                }
                                else
                                {
                                    mPrivateShare = System.Convert.ToBoolean(privateShare);
                                }

                                key.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        mPrivateShare = false;
                    }
                }

                return mPrivateShare;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
                    {
                        if (key != null)
                        {
                            key.SetValue("PrivateShare", value.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

                mPrivateShare  = value;
            }
        }

        /// <summary>
        /// Gets the product type
        /// </summary>
        public string ProductType
        {
            get
            {
                // Always returns this fixed string; it overwrites the field each time, so the
                // field's initial value is never returned.
                mProductType = "Dashboard";
                return mProductType;
            }
        }

        /// <summary>
        /// Gets the product name
        /// </summary>
        public string ProductName
        {
            get
            {
                // The ProductName app setting is read once; null or empty falls back to a built-in
                // name, and the cached result ignores later configuration changes.
                if (mProductName == string.Empty)
                {
                    string productName = ConfigurationManager.AppSettings["ProductName"];
                    if (productName == null || productName == string.Empty)
                    {
                        mProductName = "Dalvetia Dashboard";
                    }
                    else
                    {
                        mProductName = productName;
                    }
                }
                return mProductName;
            }
        }

        /// <summary>
        /// Gets the company name (Gartelix)
        /// </summary>
        public string CompanyName
        {
            get
            {
                // The CompanyName app setting is read once and cached; null or empty falls back to
                // a built-in name.
                if (mCompanyName == string.Empty)
                {
                    string companyName = ConfigurationManager.AppSettings["CompanyName"];
                    if (companyName == null || companyName == string.Empty)
                    {
                        mCompanyName = "Gartelix";
                    }
                    else
                    {
                        mCompanyName = companyName;
                    }
                }

                return mCompanyName;
            }
        }

        /// <summary>
        /// Gets/Sets the upgrade key
        /// </summary>
        public string UpgradeKey
        {
            get
            {
                // Returns the in-memory value only; the registry is read once, in the constructor.
                return mUpgradeKey;
            }
            set
            {
                SetUpgradeKey(value);
            }
        }
        #endregion

        #region FIELD ACCESS METHODS

        public void SetAppServerStatus(ServerStatus status)
        {
            // The copy only tells whether the status is already active; each case appends to the
            // field as ResetExistingStatus left it.
            string svrstatus =mServer_Status;

            switch (status)
            {
                case ServerStatus.Disconnected:
                    if (!svrstatus.Contains(ServerStatus.Disconnected.ToString()))
                    {
                            ResetExistingStatus();

                            mServer_Status += " - " + ServerStatus.Disconnected.ToString();
                    }
                    break;
                case ServerStatus.Delayed:
                    if (!svrstatus.Contains(ServerStatus.Delayed.ToString()))
                    {
                            ResetExistingStatus();

                            mServer_Status += " - " + ServerStatus.Delayed.ToString();
                    }
                    break;
                case ServerStatus.Resuming:
                    if (!svrstatus.Contains(ServerStatus.Resuming.ToString()))
                    {
                            ResetExistingStatus();

                            mServer_Status += " - " + ServerStatus.Resuming.ToString();
                    }
                    break;
                case ServerStatus.Connecting:
                    if (!svrstatus.Contains(ServerStatus.Connecting.ToString()))
                    {
                            ResetExistingStatus();

                            mServer_Status += " - " + ServerStatus.Connecting.ToString();
                    }
                    break;
                case ServerStatus.Maintenance:
                    if (!svrstatus.Contains(ServerStatus.Maintenance.ToString()))
                    {
                        ResetExistingStatus();

                        mServer_Status += " - " + ServerStatus.Maintenance.ToString();
                    }
                    break;
                // No suffix is appended, so a Connected request only clears the others; the
                // Contains check stops it from clearing a " - Connected" set through
                // App_Server_Status.
                case ServerStatus.Connected:
                    if (!svrstatus.Contains(ServerStatus.Connected.ToString()))
                    {
                            ResetExistingStatus();
                    }
                    break;
                default:
                    break;
            }
        }
        public bool IsOnline()
        {
            // True only for an empty status or exactly " - Connected". SetAppServerStatus never
            // produces the latter, so it can only come through the App_Server_Status setter; any
            // other suffix counts as offline.
            return (mServer_Status.CompareTo(" - " + ServerStatus.Connected.ToString()) == 0 || mServer_Status.Length == 0);
        }
        /// <summary>
        /// Removes every " - &lt;status&gt;" suffix this class appends, so that only one status
        /// suffix is ever present at a time.
        /// </summary>
        private void ResetExistingStatus()
        {
            string svrstatus = mServer_Status;

            string disconnectedStatus = ServerStatus.Disconnected.ToString();
            string delayedStatus = ServerStatus.Delayed.ToString();
            string resumingStatus = ServerStatus.Resuming.ToString();
            string connectingStatus = ServerStatus.Connecting.ToString();
            string maintenanceStatus = ServerStatus.Maintenance.ToString();
                
                    // Clear the status of other reasons....
                    if (svrstatus.Contains(disconnectedStatus))
                    {
                            // Replace removes every " - Disconnected" occurrence; the name alone,
                            // without the " - " prefix, is left in place.
                            svrstatus = svrstatus.Replace(" - " + disconnectedStatus, "");

                    }
                    if (svrstatus.Contains(delayedStatus))
                    {
                            svrstatus = svrstatus.Replace(" - " + delayedStatus, "");
                    }
                    if (svrstatus.Contains(resumingStatus))
                    {
                            svrstatus = svrstatus.Replace(" - " + resumingStatus, "");
                    }
                    if (svrstatus.Contains(connectingStatus))
                    {
                            svrstatus = svrstatus.Replace(" - " + connectingStatus, "");
                    }
                    if (svrstatus.Contains(maintenanceStatus))
                    {
                            svrstatus = svrstatus.Replace(" - " + maintenanceStatus, "");
                    }
                    mServer_Status = svrstatus;
                }

        public bool StartAutomatically
        {
            get
            {
                bool autoStart = false;
                try
                {
                    // Opened writable even though only read; a missing subkey gives false, while a
                    // present subkey with no value defaults to "True". Non-boolean text throws,
                    // which is logged, and false is returned.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], true))
                    {
                        if (key != null)
                        {
                            string autoStartValue = (string)key.GetValue("StartAutomatically", "True");
                            if (autoStartValue != null && autoStartValue != string.Empty)
                            {
                                autoStart = System.Convert.ToBoolean(autoStartValue);
                            }
                           
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DBG.ERROR("Get StartAutomatically value from registry - " + ex.ToString());
                }
                return autoStart;
            }
            set
            {
                try
                {
                    // CreateSubKey creates the subkey when it is absent, so unlike the other
                    // setters this write does not depend on the key already existing.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigurationManager.AppSettings["Gartelix.RegistryBase"], RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (key != null)
                        {
                            key.SetValue("StartAutomatically", value.ToString());
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DBG.ERROR("Set StartAutomatically value from registry - " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Null if the constructor failed before creating it; every ConfigFile-based method
        /// dereferences it.
        /// </summary>
        Settings mUserPrefsXMLSettings;
        string mApplicationDir;
        string mAppDataPath;
        /// <summary>
        /// mEmailVerify and mPrivateShare start false, so their first read always goes to the
        /// registry.
        /// </summary>
        bool mEmailVerify;        

        bool mPrivateShare;

        #region STORAGE DETAILS

        ulong mMaxStorage;
        ulong mAvailableStorage;
        ulong mUsedStorage;
        bool mIsUnlimitSpace;

        #endregion STORAGE DETAILS

        #endregion
        
        /// <summary>
        /// A public in-memory flag, false until a caller sets it; nothing in this class reads it.
        /// </summary>
        public bool IsFromSplashScreen = false;
    }
}
