using System;

namespace Gartelix.Common
{
    /// <summary>
    /// Enumerate Windows OS versions
    /// </summary>
    public class OSVersion
    {
        /// <summary>
        /// List of known versions of OS we need to know about
        /// </summary>
        public enum OSType
        {
            /// <summary>
            /// Members take implicit values 0 to 10, with the x64 members after all the 32-bit
            /// ones. Inserting a member renumbers every member after it.
            /// </summary>
            Unknown,
            Windows95,
            Windows98,
            WindowsMe,
            Windows2000,
            WindowsXP,
            WindowsVista,
            Windows7,
            WindowsXPx64,
            WindowsVistax64,
            Windows7x64
        } ;

        /// <summary>
        /// by testing for major/minor versions we can filter more OSes than others and change behaviors
        /// </summary>
        /// <returns>Pass/Fail</returns>
        public static bool IsSupportedOS()
        {
            bool ret = false;
            // Only the NT family can pass. Win32Windows and Win32S always return false.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Version v = Environment.OSVersion.Version;
                // 6.1 and later, 10.0 among them, pass here.
                if ((v.Major == 6 && v.Minor >= 1) || v.Major > 6)
                {
                    //Win7 next .. whatever
                    ret = true;
                }
                if (v.Major == 6 && v.Minor == 0)
                {
                    //Vista8
                    ret = true;
                }
                // Any of 5.0, 5.1 or 5.2 passes. Other 5.x minors do not.
                if (v.Major == 5)
                {
                    if (v.Minor == 0)
                    {
                        //2000
                        ret = true;
                    }
                    if (v.Minor == 1)
                    {
                        //XP
                        ret = true;
                    }
                    if (v.Minor == 2)
                    {
                        //XP
                        ret = true;
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// by testing for major/minor versions we can filter more OSes than others and change behaviors on 64bit
        /// </summary>
        /// <returns>Pass/Fail</returns>
        public static bool IsSupportedWOW64OS()
        {
            // This is the same rule as IsSupportedOS except that 5.0 is not accepted.
            bool ret = false;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Version v = Environment.OSVersion.Version;
                if ((v.Major == 6 && v.Minor >= 1) || v.Major > 6)
                {
                    //Win7 next .. whatever
                    ret = true;
                }
                if (v.Major == 6 && v.Minor == 0)
                {
                    //Vista8
                    ret = true;
                }
                if (v.Major == 5)
                {
                    if (v.Minor == 1)
                    {
                        //XP
                        ret = true;
                    }
                    if (v.Minor == 2)
                    {
                        //XP
                        ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Get the current version of Windows
        /// </summary>
        /// <returns>The version, see OSVersion.IsSupportedOS to see if Gartelix Connect supports it</returns>
        public static OSType GetOSVersion()
        {
            OSType ret = OSType.Unknown;
            Version v = Environment.OSVersion.Version;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                    ret = OSType.Unknown;
                    break;
                case PlatformID.Win32Windows:
                    // Only minors 0, 10 and 90 are mapped. Any other minor returns Unknown.
                    if (v.Minor == 0)
                    {
                        ret = OSType.Windows95;
                    }
                    else
                        if (v.Minor == 10)
                        {
                            ret = OSType.Windows98;
                        }
                        else
                            if (v.Minor == 90)
                            {
                                ret = OSType.WindowsMe;
                            }
                    break;
                case PlatformID.Win32NT:
                    if ((v.Major == 6 && v.Minor >= 1) || v.Major > 6)
                    {
                        //Win7 next .. whatever
                        ret = OSType.Windows7;
                        // IntPtr.Size reflects the running process, so a 32-bit process on 64-bit
                        // Windows gets the 32-bit value.
                        if (IntPtr.Size == 8)
                        {
                            ret = OSType.Windows7x64;
                        }
                    }
                    // The else binds only to this 6.0 test. Version 6.1 and later also reach it,
                    // but the Major == 5 check leaves their result unchanged.
                    if (v.Major == 6 && v.Minor == 0)
                    {
                        //Vista8
                        ret = OSType.WindowsVista;
                        if (IntPtr.Size == 8)
                        {
                            ret = OSType.WindowsVistax64;
                        }
                    }
                    else
                        if (v.Major == 5)
                        {
                            // Version 5.2, which the 64-bit XP edition reports, is read as XP.
                            if (v.Minor == 0)
                            {
                                ret = OSType.Windows2000;
                            }
                            if (v.Minor == 1 || v.Minor == 2)
                            {
                                ret = OSType.WindowsXP;
                                if (IntPtr.Size == 8)
                                {
                                    ret = OSType.WindowsXPx64;
                                }
                            }
                        }
                    break;
            }
            return ret;
        }


    }
}
