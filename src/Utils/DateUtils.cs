/*
 * Extension methods render TimeSpan values as clock or hours-and-minutes text and turn release
 * dates into display text or DateTime values. Hour and minute labels are read lazily from app
 * string resources and cached in static fields, so the application context must exist first.
 */
using System;
using System.Text;
using Android.Content;

namespace Babel.Android.Utils {
    public static class DateUtils {
        static string hoursShort;
        public static string HoursShort
            => hoursShort ?? (hoursShort = global::Android.App.Application.Context.GetString (Resource.String.time_h));

        static string minutesShort;
        public static string MinutesShort
            => minutesShort ?? (minutesShort = global::Android.App.Application.Context.GetString (Resource.String.time_min));

        public static string ToStringCustom (this TimeSpan time) {
            if (Math.Abs (time.TotalHours) >= 1) { 
                return time.ToString ("c");
            } else { 
                // TimeSpan custom formats drop the sign, so the minus is prepended by hand; -90
                // seconds gives "-01:30".
                return string.Format ("{0}{1:mm\\:ss}", time < TimeSpan.Zero ? "-" : "", time);
            }
        }

        /// <summary>
        /// Hours truncate toward zero and minutes are made absolute, so -1h30m gives "-1", label,
        /// "30", label.
        /// </summary>
        public static string ToDurationString (this TimeSpan time, Context context) 
            => $"{(time < TimeSpan.Zero ? "-" : "")}{Math.Abs ((int)time.TotalHours)} {HoursShort} {Math.Abs (time.Minutes)} {MinutesShort}";

        public static string ToReleaseDateString (this DateTime d) {
            try {
                var day = d.ToString ("dddd");
                // Strips the weekday name from the long date, then trims commas left at either
                // end.
                return d.ToLongDateString ().Replace (day, "").Trim (',') ?? "";
            } catch {
                return string.Format ("{0}", d.Year);
            }
        }

        public static string ToDateStringCustom (this string s) {
            if (!DateTime.TryParse (s, out DateTime date)) {
                return s;
            }
            return string.Format ("{0}", date.Year);
        }

        public static DateTime ParseReleaseDate (this string s) {
            try {
                if (DateTime.TryParse (s, out DateTime d)) {
                    return d;
                }

                // A bare year like "1999" becomes 1 January 1999; years outside 1–9999 make the
                // constructor throw, which returns MinValue.
                if (int.TryParse (s, out int year)) {
                    return new DateTime (year, 1, 1);
                }
            } catch (Exception) {
                return DateTime.MinValue;
            }
            return DateTime.MinValue;
        }
    }
}
