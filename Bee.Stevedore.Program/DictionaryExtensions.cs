/*
 * Two dictionary helpers: one adds a key only when it is absent and reports whether it did; the
 * other reads an untyped dictionary entry cast to the requested type.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bee.Stevedore.Program
{
    public static class DictionaryExtensions
    {
        public static bool TryAdd<K, V>(this Dictionary<K, V> dictionary, K key, V value)
        {
            // An existing entry is left unchanged, because the indexer below would overwrite it.
            if (dictionary.ContainsKey(key))
                return false;

            dictionary[key] = value;
            return true;
        }

        public static bool TryGetValue<T>(this IDictionary dictionary, object key, out T value)
        {
            if (dictionary.Contains(key))
            {
                // The cast throws if the stored value is not a T.
                value = (T) dictionary[key];
                return true;
            }

            value = default;
            return false;
        }
    }
}
