using System;
using System.Globalization;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Times of day and durations (SQL Server's time columns), which SQLite's provider cannot map:
    /// each is kept as text ([-][d.]hh:mm:ss) in a column of its own name, read and written through
    /// the TimeSpan property the code uses.
    /// </summary>
    public static class TimeColumn
    {
        public static TimeSpan Read(string text)
        {
            return ReadNullable(text) ?? TimeSpan.Zero;
        }

        public static TimeSpan? ReadNullable(string text)
        {
            return string.IsNullOrEmpty(text) ? (TimeSpan?)null : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string Write(TimeSpan? value)
        {
            return value?.ToString("c", CultureInfo.InvariantCulture);
        }
    }
}
