using System.Runtime.InteropServices;

namespace Gartelix.Common.Interop
{
    /// <summary>
    /// Marshalling class for getting last CORE input  info
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Win32LastInputInfo
    {
        /// <summary>
        /// validates the struct passed through GetLastInputInfo()
        /// </summary>
        public uint cbSize;

        /// <summary>
        /// tickcount passed since the last CORE input
        /// </summary>
        public int dwTime;

        /// <summary>
        /// This is size of the structure for Interop calls
        /// </summary>
        public static readonly int SizeOf = Marshal.SizeOf(typeof(Win32LastInputInfo));
    }
}
