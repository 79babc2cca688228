/*
 * Turns a byte count into text in 1024-based units. A fixed type picks its unit directly. Auto
 * instead climbs units while the magnitude still reaches the next power of 1024. The count is then
 * divided by that power, and a composite format is filled with the number and the unit name.
 */
using System;

namespace Humanlights.Extensions
{
    /// <summary>
    /// Writes byte counts in 1024-based units, such as "1.5 Mb" or "1.5 Megabytes".
    /// </summary>
    public static class ByteEx
    {
        public enum ByteTypes
        {
            Auto,
            Byte,
            Kilobyte,
            Megabyte,
            Gigabyte,
            Terabyte
        }

        private static readonly string[] ShortNames = { "B", "Kb", "Mb", "Gb", "Tb" };
        private static readonly string[] LongNames = { "Bytes", "Kilobytes", "Megabytes", "Gigabytes", "Terabytes" };

        public static string Format(long bytes, ByteTypes type, bool shortName, string valueFormat, string stringFormat)
        {
            // Enum members after Auto line up with the name arrays, so Byte gives index 0 and
            // Terabyte index 4.
            int unit = (int)type - 1;

            if (type == ByteTypes.Auto)
            {
                unit = 0;
                // For 1572864 bytes the unit is first 1, since the count reaches 1024, then 2,
                // since it reaches 1048576. It stops below 1024³, giving 1.5 and Mb. Terabytes is
                // the highest unit reached.
                while (unit < ShortNames.Length - 1 && Math.Abs(bytes) >= Math.Pow(1024, unit + 1))
                {
                    unit++;
                }
            }

            double value = bytes / Math.Pow(1024, unit);
            return string.Format(stringFormat, value.ToString(valueFormat), shortName ? ShortNames[unit] : LongNames[unit]);
        }
    }
}
