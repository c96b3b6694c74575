using System;
using System.Globalization;

namespace ProcessAgentHost
{
    public static class ClassSystem
    {
        /// <summary>
        /// Date and time to the millisecond, as 2026-12-13 16:20:41.353
        /// </summary>
        internal static string ToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
