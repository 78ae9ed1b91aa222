using System;
using System.Globalization;

namespace DaltaLin.Common
{
    public static class CommonUtility
    {
        /// <summary>
        /// The time in UTC as ISO 8601 text, e.g. 2026-12-13T17:54:54Z.
        /// </summary>
        public static string ISO8601UniversalDate(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
