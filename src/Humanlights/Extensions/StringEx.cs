using System.Globalization;

namespace Humanlights.Extensions
{
    /// <summary>
    /// Text helpers: plural forms and parsing in the invariant culture with a fallback value.
    /// </summary>
    public static class StringEx
    {
        public static string Plural(int count, string singular, string plural)
        {
            return count == 1 ? singular : plural;
        }

        public static decimal ToDecimal(string text, decimal defaultValue)
        {
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        public static long ToLong(string text, long defaultValue)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
