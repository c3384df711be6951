/*
 * String constants naming command-line switches and settings keys. The class holds no state and no
 * methods, so callers read the constants directly, and each value's case is exactly as written
 * here.
 */
using System;
using System.Security.Permissions;

namespace Gartelix.Common
{
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public class CommandSwitch
    {
        public const string Silent = "silent";
        public const string AutoLaunch = "autolaunch";
        public const string Job = "job";
        public const string Arguments = "Arguments";
        public const string Update = "Update";
        public const string Url = "Url";
        public const string Version = "Ver";
        public const string Description = "Desc";
        public const string Config = "config";
        public const string Inproservice = "inprocservice";
        public const string ConfigDrive = "configureDrive";
     }
}
