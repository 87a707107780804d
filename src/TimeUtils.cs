using System;
using System.Globalization;

namespace BelriLia.Sdk
{
    /// <summary>Formats the server's ISO-8601 timestamps in local time.</summary>
    public static class TimeUtils
    {
        /// <summary>
        /// Parses an ISO-8601 time (UTC "Z", an offset, or none meaning UTC) and formats it in local
        /// time; blank or unparsable input is returned as it is (empty for null).
        /// </summary>
        public static string FormatDateTime(string iso, string format)
        {
            DateTimeOffset value;
            if (string.IsNullOrWhiteSpace(iso)
                || !DateTimeOffset.TryParse(iso.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value))
            {
                return iso ?? string.Empty;
            }
            return value.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }

        public static string FormatDate(string iso)
        {
            return FormatDateTime(iso, "yyyy-MM-dd");
        }
    }
}
