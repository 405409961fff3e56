/*
 * Static-call form of string.Format; bad placeholders throw FormatException.
 */
namespace Bee.Util
{
    public static class StringUtil
    {
        public static string FormatWith(string format, params object[] args) => string.Format(format, args);
    }
}
