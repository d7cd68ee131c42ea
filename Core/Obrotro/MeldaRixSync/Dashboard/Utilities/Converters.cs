/*
 * Extension methods that turn durations and date-times into localized display text from the
 * Properties.Resources strings. The two duration methods report only the single largest non-zero
 * unit and discard the rest. FormatDateTimeUsingResource appends an "on date at time" phrase to a
 * prefix and cuts the phrase apart by finding the formatted date inside it, so the date slot must
 * come before the time slot.
 */
using System;
using System.Globalization;

namespace Obrotro.MeldaRixSync.Dashboard.Utilities
{
    internal static class Converters
    {
        /// <summary>
        /// Zero, negative and one-second inputs all give the "moments" text; firstWordOfString only
        /// picks its sentence-start variant.
        /// </summary>
        public static string ToFriendlyTime(this long seconds, bool firstWordOfString = false)
        {
            if (seconds <= 1)
            {
                if (firstWordOfString == false)
                {
                    return Properties.Resources.Moments;
                }
                else
                {
                    return Properties.Resources.Moments_FirstWordOfSentence;
                }
            }

            // Components are read with no rounding. For example, 3700 s is 1 h 1 min 40 s, so the
            // result is "1 " plus the singular hour text.
            var t = TimeSpan.FromSeconds(seconds);

            if (t.Days > 0)
            {
                return t.Days + " " +  ((t.Days == 1) ? Properties.Resources.Day : Properties.Resources.Days);
            }

            if (t.Hours > 0)
            {
                return t.Hours + " " + ((t.Hours == 1) ? Properties.Resources.Hour : Properties.Resources.Hours);
            }

            if (t.Minutes > 0)
            {
                return t.Minutes + " " + ((t.Minutes == 1) ? Properties.Resources.Minute : Properties.Resources.Minutes);
            }
            
            // Only 2 to 59 seconds reach here, so only the plural text is needed.
            return t.Seconds + " " + Properties.Resources.Seconds;
        }

        public static string ToFriendlyElapsedTime(this TimeSpan t, bool truncateInsteadOfRound = false)
        {
            // Rounding counts half a week as one. For example, 3.5 days gives 3.5/7 = 0.5, which
            // rounds away from zero to 1, so the week text is returned; truncating gives 0 and
            // falls through to days.
            int weeks = truncateInsteadOfRound ? (t.Days/7) : ((int) Math.Round(t.TotalDays/7, MidpointRounding.AwayFromZero));

            if (weeks > 1)
            {
                return String.Format(Properties.Resources.ElapsedTime_Weeks, weeks);
            }

            if (weeks == 1)
            {
                return Properties.Resources.ElapsedTime_Week;
            }
            
            int days = truncateInsteadOfRound ? t.Days : ((int)Math.Round(t.TotalDays, MidpointRounding.AwayFromZero));
            if (days > 1)
            {
                return String.Format(Properties.Resources.ElapsedTime_Days, days);
            }

            if (days == 1)
            {
                return Properties.Resources.ElapsedTime_Day;
            }

            // The remainder keeps only hours below a day. It cannot round up to 24 here, because
            // the day check above would already have rounded such spans to 1.
            int hours = truncateInsteadOfRound ? t.Hours : ((int) Math.Round(t.TotalHours%24, MidpointRounding.AwayFromZero));
            if (hours > 1)
            {
                return String.Format(Properties.Resources.ElapsedTime_Hours, hours);
            }

            if (hours == 1)
            {
                return Properties.Resources.ElapsedTime_Hour;
            }

            int minutes = truncateInsteadOfRound ? t.Minutes : ((int)Math.Round(t.TotalMinutes%60, MidpointRounding.AwayFromZero));

            if (minutes > 1)
            {
                return String.Format(Properties.Resources.ElapsedTime_Minutes, minutes);
            }

            if (minutes == 1)
            {
                return Properties.Resources.ElapsedTime_Minute;
            }

            // Also returned for spans under half a minute and for any negative span, since no unit
            // is then above zero.
            return Properties.Resources.ElapsedTime_JustNow;
        }

        public static string FormatDateTimeUsingResource(this DateTime dateTimeToFormat, string resource, bool includeDate, bool includeTime)
        {
            //use "NoDate" if we are not including the date so we can trim off the "numbers place-holder" in the resouce string
            var formattedDate = includeDate ? dateTimeToFormat.ToString("d", CultureInfo.CurrentCulture) : "NoDate";
            var formattedTime = includeTime ? dateTimeToFormat.ToString("t", CultureInfo.CurrentCulture) : "";

            //if there is no resource, just return the string as is.
            if (string.IsNullOrEmpty(resource))
            {
                var formatted = string.Format(Properties.Resources.OnDateAtTime, formattedDate, formattedTime);
                // With no prefix, date-only or both parts return the whole phrase trimmed,
                // time-only drops everything through the placeholder, and neither returns an empty
                // string.
                return (includeDate ? formatted : includeTime ? formatted.Substring(formatted.IndexOf(formattedDate) + formattedDate.Length) : string.Empty).Trim();
            }

            //if we need to include all, or none, then we are done
            if (includeDate & includeTime)
            {
                // No trimming or separator is added here, so any spacing must come from the
                // resource text itself.
                return resource + string.Format(Properties.Resources.OnDateAtTime, formattedDate, formattedTime);
            }
            else if (!includeDate & !includeTime)
            {
                return resource;
            }

            //awkward and error prone string manipulation because of resource strings

            string resourceStringToFormat =
                string.Format(Properties.Resources.OnDateAtTime, formattedDate, formattedTime);

            if (includeDate)
            {
                //trim out the time part, we don't want it based on the formatting string

                int onDateLength = resourceStringToFormat.IndexOf(formattedDate) + formattedDate.Length;

                // Keeps the phrase up to the end of the formatted date, dropping the time slot
                // after it.
                return resource + string.Format(Properties.Resources.OnDateAtTime, formattedDate, formattedTime).Substring(0, onDateLength);
            }
            else
            {
                //gotta be time
                int onTimeLocation = resourceStringToFormat.IndexOf(formattedDate) + formattedDate.Length;

                // Keeps what follows the "NoDate" placeholder, which is the time slot and its
                // wording.
                return resource +
                       string.Format(Properties.Resources.OnDateAtTime, formattedDate, formattedTime).Substring(onTimeLocation);
            }
        }
    }
}
