using System;
using System.Globalization;
using Bee.Tools;

#nullable disable

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Class to generate ISO timestamps from / to <see cref="DateTime"/>
    /// </summary>
    public static class IsoTimestamp
    {
        /// <returns>UTC date-time <param name="timestamp">converted to</param> a string according to <see ref="https://www.w3.org/TR/NOTE-datetime"/></returns>
        public static string UtcToString(DateTime timestamp) =>
            timestamp.ToString("s", CultureInfo.InvariantCulture) + "Z"; // limitation: not configurable with regards to level of precision.

        /// <returns>A UTC date-time from <param name="text">text</param></returns>
        public static DateTime StringToUtc(string text) =>
            DateTime.ParseExact(text.StripEnd("Z"), "s", CultureInfo.InvariantCulture);
    }
}
