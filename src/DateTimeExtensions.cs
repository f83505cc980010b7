namespace ZALNERO.Atlas.Adapter
{
    using System;

    /// <summary>
    /// DateTime extensions.
    /// </summary>
    internal static class DateTimeExtensions
    {
        /// <summary>
        /// To ISO string 8601 format.
        /// </summary>
        /// <param name="dateTime">Date and time to convert.</param>
        /// <returns>Date time string following the ISO8601 format.</returns>
        public static string ToISO8601String(this DateTime dateTime)
        {
            // The stamp is 14 digits with no separators and no time zone: a four-digit year, then
            // two digits each for month, day, 24-hour hour, minute and second. DateTime.Kind is
            // lost.
            return dateTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// To date time.
        /// </summary>
        /// <param name="dateTime">Date and time to convert.</param>
        /// <returns>Date time.</returns>
        public static DateTime ToDateTime(this string dateTime)
        {
            DateTime dt;
            // The parse must match the 14-digit layout exactly. Null, wrong-length or invalid
            // input returns DateTime.MinValue instead of throwing, so a failure looks the same as
            // a stored MinValue. The result's Kind is Unspecified.
            DateTime.TryParseExact(dateTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
            return dt;
        }
    }
}
