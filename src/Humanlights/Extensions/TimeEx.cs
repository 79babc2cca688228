/*
 * Formats seconds as hours, minutes, seconds and optionally milliseconds, dropping every zero
 * part. Each part gets a short suffix or a singular or plural word. When all parts are zero, it
 * returns 0s or 0 seconds.
 */
using System;
using System.Linq;

namespace Humanlights.Extensions
{
    /// <summary>
    /// Writes durations as text, such as "1h 2m 5s" or "1 hour 2 minutes 5 seconds".
    /// </summary>
    public static class TimeEx
    {
        public static string Format(decimal seconds, bool shortName, bool showMilliseconds)
        {
            // Truncates to whole milliseconds first. Hours come from TotalHours, so a duration
            // past a day stays in hours; 3725.4 gives 1h 2m 5s.
            var time = TimeSpan.FromMilliseconds((double)Math.Floor(seconds * 1000));
            var parts = new (int Value, string Short, string Singular, string Plural)[]
            {
                ((int)time.TotalHours, "h", "hour", "hours"),
                (time.Minutes, "m", "minute", "minutes"),
                (time.Seconds, "s", "second", "seconds"),
                (showMilliseconds ? time.Milliseconds : 0, "ms", "millisecond", "milliseconds")
            };

            string text = string.Join(" ", parts
                .Where(part => part.Value > 0)
                .Select(part => shortName ? $"{part.Value}{part.Short}" : $"{part.Value} {StringEx.Plural(part.Value, part.Singular, part.Plural)}"));

            return text.Length > 0 ? text : shortName ? "0s" : "0 seconds";
        }
    }
}
