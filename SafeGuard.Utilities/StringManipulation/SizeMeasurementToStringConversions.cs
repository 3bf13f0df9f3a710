using System;
using System.Globalization;

namespace SafeGuard.Utilities.StringManipulation
{
    public static class SizeMeasurementToStringConversions
    {
        private static readonly string[] _units = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count in the largest fitting 1024-based unit with at most one decimal,
        /// e.g. 1258291 gives "1.2 MB" and 512 gives "512 bytes".
        /// </summary>
        public static string FileSizeToString(long size)
        {
            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < _units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + _units[unit];
        }
    }
}
