/*
 * Parses NAS discovery broadcast text into a NASDetectionInformation value, and reads or writes
 * per-user NAS settings under HKEY_CURRENT_USER. Registry paths come from app settings: the base
 * setting's key holds the NAS name, while the ".Login" setting's key holds the wizard flag and the
 * stored login. Each method wraps its registry access in a catch that logs and falls back to a
 * default, so callers usually see false or an empty value instead of an error. UserData and
 * NasInfoEventArgs are plain holders for the login values and for a list of detected devices.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Net.Sockets;

using Microsoft.Win32;

using Gartelix.Common;

/// <summary>
/// Static helpers only, with no per-instance state.
/// </summary>
public class NasUtilities
{
    public static string NAS_SIGNATURE = "NAS";

    public static NASDetectionInformation ParseBroadcastMessage(string stringData)
    {
        NASDetectionInformation nasDetectionInfo = new NASDetectionInformation();

        string regexIP = @"\b(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";

        Match mIP = Regex.Match(stringData, regexIP);
        if (mIP.Success)
        {
            nasDetectionInfo.IP = mIP.Value;
        }

        // The match includes the surrounding whitespace, which double.TryParse accepts; a failed
        // parse leaves ts at 0.
        string regexTime = @"\s\d+\s";
        Match mTime = Regex.Match(stringData, regexTime);
        if (mTime.Success)
        {
            double ts = 0;
            double.TryParse(mTime.Value, out ts);
            nasDetectionInfo.Time = Utility.ConvertFromUnixTimestamp(ts);
        }

        // The lookbehind and lookahead keep the brackets out of each value, and the lazy .*? stops
        // at the first ">", so "<a><b>" yields "a" and "b" rather than one long match.
        string regex = @"(?<=\<)(.*?)(?=\>)";

        MatchCollection matches = Regex.Matches(stringData, regex);
        // Fields are assigned only when exactly four bracket pairs exist; with three or five,
        // HostName, CPUType and Distribution stay null and Status stays 0.
        if (matches != null && matches.Count == 4)
        {
            nasDetectionInfo.HostName = matches[0].Value;
            nasDetectionInfo.CPUType = matches[1].Value;
            nasDetectionInfo.Distribution = matches[2].Value;
            short status = 0;
            // A non-numeric or out-of-range status leaves 0.
            short.TryParse(matches[3].Value, out status);
            nasDetectionInfo.Status = status;
        }

        return nasDetectionInfo;
    }

    /// <summary>
    /// A missing value reads as "False", so an absent flag means not complete. A stored value other
    /// than True/False throws inside the try, is logged, and also yields false.
    /// </summary>
    public static bool IsWizardComplete()
    {
        bool isComplete = false;
        try
        {
            string configKey = ConfigurationManager.AppSettings["Gartelix.RegistryBase.Login"];
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(configKey))
            {
                if (key != null)
                {
                    isComplete = bool.Parse((string)key.GetValue("WizardComplete", false.ToString()));
                    key.Close();
                }
            }
        }
        catch (Exception e)
        {
            DBG.ERROR("NasUtilities::IsWizardComplete() - " + e.Message + e.StackTrace);
        }
        return isComplete;
    }

    /// <summary>
    /// Returns empty when the app setting, key or value is missing, or when the read fails.
    /// </summary>
    public static string GetNasName()
    {
        string name = string.Empty;
        try
        {
            string configKey = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(configKey))
            {
                if (key != null)
                {
                    name = (string)key.GetValue("NasName", string.Empty);
                    key.Close();
                }
            }
        }
        catch (Exception e)
        {
            DBG.ERROR("NasUtilities::GetNasName() - " + e.Message + e.StackTrace);
        }
        return name;
    }

    /// <summary>
    /// Returns true only when all four values are present and non-empty; otherwise userData keeps
    /// the empty placeholder built first, so it is never null. DisplayName is always empty here.
    /// The two bool.Parse calls run after the try block, so a stored IsAdmin or IsFamily that is
    /// not True or False throws to the caller.
    /// </summary>
    public static bool GetLoginUser(out UserData userData)
    {
        userData = new UserData("", "", false, false, "");
        string userName = string.Empty;
        string password = string.Empty;
        string isAdmin = string.Empty;
        string isFamily = string.Empty;
        try
        {
            string configKey = ConfigurationManager.AppSettings["Gartelix.RegistryBase.Login"];
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(configKey))
            {
                if (key != null)
                {
                    userName = (string)key.GetValue("UserName", string.Empty);
                    password = (string)key.GetValue("Password", string.Empty);
                    isAdmin = (string)key.GetValue("IsAdmin", string.Empty);
                    isFamily = (string)key.GetValue("IsFamily", string.Empty);
                    key.Close();
                }
            }
        }
        catch (Exception e)
        {
            DBG.ERROR("NasUtilities::GetLoginUser() - " + e.Message + e.StackTrace);
        }

        bool gotInfo = !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(isAdmin) && !string.IsNullOrEmpty(isFamily);
        if (gotInfo)
        {
            // The password goes last, after the two flags, matching the UserData constructor's
            // parameter order.
            userData = new UserData(userName, "", bool.Parse(isAdmin), bool.Parse(isFamily), password);
        }

        return gotInfo;
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists or creates it, with write access to the subtree.
    /// Failures are logged and not reported to the caller.
    /// </summary>
    public static void SetNasName(string name)
    {
        try
        {
            string configKey = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(configKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    key.SetValue("NasName", name);
                    key.Close();
                }
            }
        }
        catch (Exception e)
        {
            DBG.ERROR("NasUtilities::SetNasName() - " + e.Message + e.StackTrace);
        }
    }
}

/// <summary>
/// Public fields let the parser fill it piece by piece; a default value has null strings,
/// DateTime.MinValue and Status 0.
/// </summary>
[Serializable()]
public struct NASDetectionInformation
{
    public string IP;
    public DateTime Time;
    public string HostName;
    public string CPUType;
    public string Distribution;
    public Int16 Status;

    /// <summary>
    /// The byte status widens to Int16 implicitly, so this constructor can set Status only within
    /// 0..255.
    /// </summary>
    public NASDetectionInformation(string ip, DateTime time, string hostname, string cpu, string distribution, byte status)
    {
        this.IP = ip;
        this.Time = time;
        this.HostName = hostname;
        this.CPUType = cpu;
        this.Distribution = distribution;
        this.Status = status;
    }
}

/// <summary>
/// Read-only after construction: each value is set once in the constructor and exposed only through
/// a getter.
/// </summary>
public class UserData
{
    private string userName;
    public string UserName
    {
        get { return userName; }
    }
    private string displayName;
    public string DisplayName
    {
        get { return displayName; }
    }
    private bool isAdmin;
    public bool IsAdmin
    {
        get { return isAdmin; }
    }
    private bool isFamilly;
    public bool IsFamilly
    {
        get { return isFamilly; }
    }
    private string password;
    public string Password
    {
        get { return password; }
    }

    public UserData(string userName, string displayName, bool isAdmin, bool isFamilly, string password)
    {
        this.userName = userName;
        this.displayName = displayName;
        this.isAdmin = isAdmin;
        this.isFamilly = isFamilly;
        this.password = password;
    }
}

/// <summary>
/// Keeps the given list reference itself, so later changes the sender makes to that list are
/// visible through NasInfo.
/// </summary>
public class NasInfoEventArgs : EventArgs
{
    private List<NASDetectionInformation> mNasInfo;

    public List<NASDetectionInformation> NasInfo
    {
        get { return mNasInfo; }
    }

    public NasInfoEventArgs(List<NASDetectionInformation> info)
    {
        mNasInfo = info;
    }
}
