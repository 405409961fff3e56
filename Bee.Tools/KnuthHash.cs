/*
 * Folds build inputs (numbers, enums, booleans, strings, paths and sequences of them) into one
 * 64-bit value by adding each item and then multiplying by a fixed constant, so both content and
 * order change the result. Start from Create, since a default struct begins at zero. Being a
 * struct, Add changes only the variable it is called on. The result is read as the raw number or
 * as a short base-36 string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NiceIO;

namespace Bee.Tools
{
    /// <summary>
    /// A quickie structure for calculating hashes out of sequential data.
    /// Note that this is intentionally NOT meant to build long-term-valid persisted/cached data, just for build operations.
    /// </summary>
    public struct KnuthHash : IEnumerable
    {
        const ulong InitialValue = 3074457345618258791ul;
        const ulong Prime = 3074457345618258799ul;

        public static KnuthHash Create()
        {
            return new KnuthHash {Value = InitialValue};
        }

        /// <summary>
        /// Decimal text of the value after one string, formatted with the invariant culture so it
        /// does not vary by locale.
        /// </summary>
        public static string HashString(string s)
        {
            var h = Create();
            h.Add(s);
            return h.Value.ToString(CultureInfo.InvariantCulture);
        }

        public ulong Value { get; private set; }

        /// <summary>
        /// Writes base-36 digits, least significant first: a Value of 40 gives 'e' (40 mod 36 = 4),
        /// then 'b' (40 / 36 = 1), then 'a' for every remaining slot, so 5 characters yield
        /// "ebaaa"; higher digits beyond the requested count are dropped.
        /// </summary>
        public unsafe string GetStringValue(int characters)
        {
            var buffer = stackalloc char[characters + 1];

            var value = Value;
            var numChars = (ulong) s_Chars.Length;

            for (var i = 0; i != characters; i++)
            {
                var remainder = value % numChars;
                buffer[i] = s_Chars[remainder];
                value /= numChars;
            }

            return new string(buffer);
        }

        public string ShortFileNameSafeString => GetStringValue(5);

        public void Add(int value)
        {
            // Negative ints wrap to large unsigned values, and the add and multiply wrap modulo
            // 2^64.
            Value += (ulong) value;
            Value *= Prime;
        }

        public void Add(ulong value)
        {
            Value += value;
            Value *= Prime;
        }

        public void Add<T>(T value) where T : Enum
        {
            Add(Convert.ToUInt64(value));
        }

        public void Add<T>(IEnumerable<T> many) where T : Enum
        {
            foreach (var value in many)
                Add(value);
        }

        public void Add(string read)
        {
            if (read != null)
            {
                for (int i = 0; i < read.Length; i++)
                {
                    Value += read[i];
                    Value *= Prime;
                }
            }

            // A trailing zero acts as a terminator, so "ab","c" and "a","bc" hash differently;
            // null and empty strings both add only this terminator.
            Add(0);
        }

        public void Add(IEnumerable<string> many)
        {
            foreach (var s in many)
                Add(s);
        }

        public void Add(NPath path)
        {
            // "nonexistant" value:
            if (path == null)
            {
                Add(0);
                return;
            }

            Add(path.ToString());
        }

        public void Add(IEnumerable<NPath> many)
        {
            foreach (var path in many)
                Add(path);
        }

        public void Add(bool value)
        {
            Add(value ? 1 : 0);
        }

        public IEnumerator GetEnumerator()
        {
            throw new NotImplementedException();
        }

        static char[] s_Chars = "abcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();
    }
}
