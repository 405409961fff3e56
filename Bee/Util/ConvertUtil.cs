using System;
using System.Globalization;

namespace Bee.Util
{
    public static class ConvertUtil
    {
        /// <summary>
        /// Turns a raw value (a request string, a column of another numeric type) into the given type.
        /// Null and DBNull become the type's default; text that does not parse throws FormatException.
        /// </summary>
        public static object Convert(object val, Type type)
        {
            if (val == null || val == DBNull.Value) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(val)) return val;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum) return Enum.Parse(target, val.ToString(), true);
            return System.Convert.ChangeType(val, target, CultureInfo.InvariantCulture);
        }
    }
}
