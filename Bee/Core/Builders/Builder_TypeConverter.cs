/*
 * Builds delegates that convert an object or a string into a value of T for a fixed set of
 * primitive types plus Guid and DateTime. Nullable targets are treated as their underlying type.
 * The object converter calls ToString and then that type's Parse, while the string converter calls
 * Parse directly. Both return null for any other type, so callers must check the delegate before
 * using it.
 */
using System;
using Bee.Util;

namespace Bee.Core.Builders
{
    public partial class Builder
    {
        static private Func<object, T> CreateTypedObjConverter<T>()
        {
            var tt = typeof(T);
            // For int? the underlying type is int, so the same parser is chosen; the boxed int
            // then casts to int? because unboxing to a nullable of the same type is allowed.
            var ct = Nullable.GetUnderlyingType(tt) ?? tt; 
            if (ct == typeof(String))
                return obj => (T)(object)(obj?.ToString());
            if (ct == typeof(Guid))
                return obj => (T)(object)Guid.Parse(obj.ToString());
            if (ct == typeof(Int32))
                return obj => (T)(object)Int32.Parse(obj.ToString());
            if (ct == typeof(Int64))
                return obj => (T)(object)Int64.Parse(obj.ToString());
            if (ct == typeof(Int16))
                return obj => (T)(object)Int16.Parse(obj.ToString());
            if (ct == typeof(Byte))
                return obj => (T)(object)Byte.Parse(obj.ToString());
            if (ct == typeof(SByte))
                return obj => (T)(object)SByte.Parse(obj.ToString());
            if (ct == typeof(Boolean))
                return obj => (T)(object)Boolean.Parse(obj.ToString());
            if (ct == typeof(Char))
                return obj => (T)(object)Char.Parse(obj.ToString());
            if (ct == typeof(Single))
                return obj => (T)(object)Single.Parse(obj.ToString());
            if (ct == typeof(Double))
                return obj => (T)(object)Double.Parse(obj.ToString());
            if (ct == typeof(Decimal))
                return obj => (T)(object)Decimal.Parse(obj.ToString());
            // Parse overloads without a format provider use the current culture, so text such as
            // "1.5" may fail or read differently where the decimal separator is a comma.
            if (ct == typeof(DateTime))
                return obj => (T)(object)DateTime.Parse(obj.ToString());

            // Null marks an unsupported type, for example an enum or a user class.
            return null;
        }

        static private Func<string, T> CreateTypedStrConverter<T>()
        {
            var tt = typeof(T);
            var ct = Nullable.GetUnderlyingType(tt) ?? tt;
            // There is no string branch here, so CreateTypedStrConverter<string> falls through and
            // returns null.
            if (ct == typeof(Guid))
                return str => (T)(object)Guid.Parse(str); 
            if (ct == typeof(Int32))
                return str => (T)(object)Int32.Parse(str);
            if (ct == typeof(Int64))
                return str => (T)(object)Int64.Parse(str);
            if (ct == typeof(Int16))
                return str => (T)(object)Int16.Parse(str);
            if (ct == typeof(Byte))
                return str => (T)(object)Byte.Parse(str);
            if (ct == typeof(SByte))
                return str => (T)(object)SByte.Parse(str);
            if (ct == typeof(Boolean))
                return str => (T)(object)Boolean.Parse(str);
            if (ct == typeof(Char))
                return str => (T)(object)Char.Parse(str);
            if (ct == typeof(Single))
                return str => (T)(object)Single.Parse(str);
            if (ct == typeof(Double))
                return str => (T)(object)Double.Parse(str);
            if (ct == typeof(Decimal))
                return str => (T)(object)Decimal.Parse(str);
            if (ct == typeof(DateTime))
                return str => (T)(object)DateTime.Parse(str);

            // Null marks an unsupported target type; callers must check before invoking.
            return null;
        }
    }
}
