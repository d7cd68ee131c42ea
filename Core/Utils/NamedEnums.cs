using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRa.Utils
{
    /// <summary>
    /// How long a link to a shared file stays valid.
    /// </summary>
    public enum LinkAcessExpiration
    {
        OneDay,
        OneWeek,
        OneMonth,
        ThreeMonths,
        SixMonths,
        OneYear,
        Never
    }

    /// <summary>
    /// An enum value with the text that stands for it in settings and in the API, and the name
    /// shown to the user.
    /// </summary>
    public class NamedEnumValue<T> where T : struct
    {
        public NamedEnumValue(T value, string internalString, string name)
        {
            Value = value;
            InternalString = internalString;
            Name = name;
        }

        public T Value { get; }
        public string InternalString { get; }
        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The named values of an enum, looked up by value or by text.
    /// </summary>
    public class NamedEnumCollection<T> : IEnumerable<NamedEnumValue<T>> where T : struct
    {
        private readonly List<NamedEnumValue<T>> _values;

        public NamedEnumCollection(params NamedEnumValue<T>[] values)
        {
            _values = values.ToList();
        }

        /// <summary>
        /// The value whose text this is, ignoring case; null for an unknown text.
        /// </summary>
        public T? this[string internalString]
        {
            get { return _values.FirstOrDefault(v => string.Equals(v.InternalString, internalString, StringComparison.OrdinalIgnoreCase))?.Value; }
        }

        public string this[T value]
        {
            get { return _values.First(v => v.Value.Equals(value)).InternalString; }
        }

        public IEnumerator<NamedEnumValue<T>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class NamedEnums
    {
        public static readonly NamedEnumCollection<LinkAcessExpiration> LinkAcessExpirationNamedEnum = new NamedEnumCollection<LinkAcessExpiration>(
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.OneDay, "1d", "1 day"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.OneWeek, "7d", "1 week"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.OneMonth, "30d", "1 month"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.ThreeMonths, "90d", "3 months"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.SixMonths, "180d", "6 months"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.OneYear, "365d", "1 year"),
            new NamedEnumValue<LinkAcessExpiration>(LinkAcessExpiration.Never, "never", "Never"));
    }

    public static class FileExpiration
    {
        /// <summary>
        /// When a link made now stops working; a link that never expires gets the last date there is.
        /// </summary>
        public static DateTime GetExpirationDate(LinkAcessExpiration expiration)
        {
            var now = DateTime.Now;
            switch (expiration)
            {
                case LinkAcessExpiration.OneDay:
                    return now.AddDays(1);
                case LinkAcessExpiration.OneWeek:
                    return now.AddDays(7);
                case LinkAcessExpiration.OneMonth:
                    return now.AddMonths(1);
                case LinkAcessExpiration.ThreeMonths:
                    return now.AddMonths(3);
                case LinkAcessExpiration.SixMonths:
                    return now.AddMonths(6);
                case LinkAcessExpiration.OneYear:
                    return now.AddYears(1);
                default:
                    return DateTime.MaxValue;
            }
        }
    }
}
