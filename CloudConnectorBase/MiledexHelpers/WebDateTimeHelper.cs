using System;
using System.Globalization;

namespace MiledexHelpers.DataConversionHelpers
{
    public static class WebDateTimeHelper
    {
        /// <summary>
        /// The date in UTC as ISO 8601 text, e.g. 2021-04-22T13:28:59Z.
        /// </summary>
        public static string DateString(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
