using System;

namespace Gartelix.Common
{
    public class Utility
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC to a UTC DateTime.
        /// </summary>
        public static DateTime ConvertFromUnixTimestamp(double timestamp)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return origin.AddSeconds(timestamp);
        }
    }
}
