using System;
using System.Globalization;


namespace MeldaRix.Client.Core.Services
{
    // Defines a method of formatting dates and times in user interfaces.
    public class DateTimeFormatter : IDateTimeFormatter
    {
        // Gets the default DateTimeFormatter to be used in most places 
        public static IDateTimeFormatter Default 
        { 
            // Creates a new instance on each access; the type holds no state.
            get {return new DateTimeFormatter();} 
        }

        // Making the constructor private is a good idea since we want people to use the Default property
        private DateTimeFormatter() {}

        /// Returns the formatted date/time using the provided culture. If no culture is provided the default 
        /// culture will be used.
        public string Format(DateTime date, DateTimeFormatterMode? mode, CultureInfo culture = null)
        {
            if (culture == null)
            {
                // The UI culture is used here, not CurrentCulture.
                culture = CultureInfo.CurrentUICulture;
            }

            if (mode == DateTimeFormatterMode.DateTime)
            {
                return date.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern, culture);
            }
            else if (mode == DateTimeFormatterMode.Date)
            {
                return date.ToString(culture.DateTimeFormat.ShortDatePattern, culture);
            }
            else
            {
                // With no mode, or any mode besides DateTime and Date, today's dates show only the
                // time and other days show only the date. The comparison uses local DateTime.Now,
                // so a UTC date near midnight can land on the wrong day.
                if (DateTime.Now.Date == date.Date || mode == DateTimeFormatterMode.Time)
                {
                    return date.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
                }
                else
                {
                    return date.ToString(culture.DateTimeFormat.ShortDatePattern, culture);
                }
            }
            
        }
    }
}
