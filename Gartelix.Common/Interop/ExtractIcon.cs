using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Gartelix.Common.Interop
{
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class ExtractIcon
    {
        // ---------------------------------------------------------------------
        //  ----  SHELL DLL IMPORTS FOR ICONS FROM PATHS AND EXTENSIONS  ----
        // ---------------------------------------------------------------------

        [DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo", SetLastError = false)]
        private static extern int SHGetFileInfo(string pszPath,
            uint dwFileAttributes,
            out SHFILEINFO psfi,
            uint cbfileInfo,
            SHGFI uFlags);

        // * End Shell DLL Imports -------------------------------------------

        private ExtractIcon() { }

        private enum SHGFI : int
        {
            /// <summary>get icon</summary>
            Icon = 0x000000100,
            /// <summary>get display name</summary>
            DisplayName = 0x000000200,
            /// <summary>get type name</summary>
            Typename = 0x000000400,
            /// <summary>get system icon index</summary>
            SysIconIndex = 0x000004000,
            /// <summary>get large icon</summary>
            LargeIcon = 0x000000000,
            /// <summary>get small icon</summary>
            SmallIcon = 0x000000001,
            /// <summary>get shell size icon</summary>
            ShellIconSize = 0x000000004,
            /// <summary>use passed dwFileAttribute</summary>
            UseFileAttributes = 0x000000010,
        }

        private struct SHFILEINFO
        {
            /// <summary>
            /// The parameter is ignored. It exists only because a struct cannot declare a
            /// parameterless constructor.
            /// </summary>
            public SHFILEINFO(bool b)
            {
                hIcon = IntPtr.Zero; iIcon = 0; dwAttributes = 0; szDisplayName = ""; szTypeName = "";
            }
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// The strings are marshalled as ANSI pointers. Marshal.SizeOf therefore counts
            /// pointers rather than inline character buffers.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szTypeName;
        };

        /// <summary>
        /// The shell-size flag is added to the size chosen by bSmall. The returned Icon is a clone,
        /// and the shell's handle is destroyed.
        /// </summary>
        public static Icon GetIcon(string strPath, bool bSmall)
        {
            SHFILEINFO info = new SHFILEINFO(true);
            int cbFileInfo = Marshal.SizeOf(info);
            SHGFI flags;
            if (bSmall)
                flags = SHGFI.Icon | SHGFI.SmallIcon | SHGFI.UseFileAttributes;
            else
                flags = SHGFI.Icon | SHGFI.LargeIcon | SHGFI.UseFileAttributes;
            flags |= SHGFI.ShellIconSize;

            // The attribute value 256 is passed as-is. With UseFileAttributes set, the path only
            // has to name a type, not an existing file.
            SHGetFileInfo(strPath, 256, out info, (uint)cbFileInfo, flags);
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            User32.DestroyIcon(info.hIcon);
            return icon;
        }

        /// <summary>
        /// Looks up the icon by the name's extension, since UseFileAttributes with a normal-file
        /// attribute skips any disk access.
        /// </summary>
        public static Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            uint flags = (uint)Shell32.SHGFI.Icon | (uint)Shell32.SHGFI.UseFileAttributes;

            if (linkOverlay) flags += (uint)Shell32.SHGFI.LinkOverlay;

            /// Check the size specified for return.
            if (IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;
            else
                flags += (uint)Shell32.SHGFI.LargeIcon;

            // The return value is not checked. If the lookup fails, hIcon stays zero and the
            // FromHandle call below gets a zero handle.
            Shell32.SHGetFileInfo(name,
                (uint)Shell32.FILE_ATTRIBUTE.Normal,
                ref shfi,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shfi),
                flags);

            // Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            // The clone comes first so the returned Icon stays usable after the shell handle is
            // destroyed here.
            ExtractIcon.User32.DestroyIcon(shfi.hIcon);     // Cleanup
            return icon;
        }

        /// <summary>
        /// A null path with the directory attribute asks the shell for the generic folder icon, not
        /// the icon of any particular folder.
        /// </summary>
        public static Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            uint flags = (uint)Shell32.SHGFI.Icon | (uint)Shell32.SHGFI.UseFileAttributes;

            if (FolderType.Open == folderType)
                flags += (uint)Shell32.SHGFI.OpenIcon;

            if (IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;
            else
                flags += (uint)Shell32.SHGFI.LargeIcon;

            // Get the folder icon
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            Shell32.SHGetFileInfo(null,
                (uint)Shell32.FILE_ATTRIBUTE.Directory,
                ref shfi,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shfi),
                flags);

            // Now clone the icon, so that it can be successfully stored in an ImageList
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();

            // Destroying the handle is only sound because the clone above no longer depends on it.
            ExtractIcon.User32.DestroyIcon(shfi.hIcon);     // Cleanup
            return icon;
        }

        public enum IconSize
        {
            Large,
            Small
        }

        public enum FolderType
        {
            Open,
            Closed
        }

        public class User32
        {
            [DllImport("User32.dll")]
            public static extern int DestroyIcon(IntPtr hIcon);
        }
    }
}
