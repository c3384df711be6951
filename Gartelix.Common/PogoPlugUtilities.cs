using System;

namespace Gartelix.Common
{
    public class PogoPlugUtilities
    {
        public const string POGOPLUG_SIGNATURE = "POGOPLUG";//beware of case sensitivity

        /// <summary>
        /// GetPogoPlugDriveLettersString - Convert encoded uint into string of drive letters 
        /// </summary>
        /// <param name="drives">bit encoded word (from call to GetLogicalDrives)</param>
        /// <param name="letters">A/B/C etc (avail/? joined)</param>
        public static void GetPogoPlugDriveLettersString(uint drives, out string letters)
        {
            letters = "";
            for (int i = 0; i < 26; ++i)//this is a fixed value (A-Z only)
            {
                // Bit 0 is A and bit 25 is Z, and bits 26 to 31 are ignored. For example 0xD (bits
                // 0, 2, 3) gives "ACD", and 0 gives "".
                if ((drives & (0x1 << i)) != 0)
                {
                    letters += char.ConvertFromUtf32('A' + i);
                }
            }
        }

    }
}
