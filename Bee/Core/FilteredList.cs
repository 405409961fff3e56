using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Bee.Core
{
    /// <summary>
    /// A list of values of type <see cref="TValue"/> that can be filtered per key of type
    /// <see cref="TKey"/> with keys determining the values requiring a case sensitive
    /// match.
    /// </summary>
    /// <typeparam name="TKey">The type of the filter keys.</typeparam>
    /// <typeparam name="TValue">The type of the filtered values.</typeparam>
    [PublicAPI, UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class FilteredList<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IEnumerable<TValue>>>
    {
        /// <summary>
        /// The token is shared with both inner collections, so freezing it freezes them together.
        /// Init runs after the constructor, so a token given with init replaces the still empty
        /// collections with ones that take it.
        /// </summary>
        public FreezeToken FreezeToken
        {
            protected get => _freezeToken;
            init
            {
                _freezeToken = value;
                _keySpecificValues = new FreezableDictionary<TKey?, KeyEntry> { FreezeToken = value };
                _valuesForAllKeys = new FreezableList<TValue> { FreezeToken = value };
            }
        }

        private readonly FreezeToken _freezeToken = new FreezeToken();

        private readonly FreezableDictionary<TKey?, KeyEntry> _keySpecificValues;
        private readonly FreezableList<TValue> _valuesForAllKeys;

        private int _valuesForAllKeysCount;

        /// <summary>
        /// Create a list that can be filtered per key.
        /// </summary>
        public FilteredList()
        {
            _keySpecificValues = new FreezableDictionary<TKey?, KeyEntry> { FreezeToken = FreezeToken };
            _valuesForAllKeys = new FreezableList<TValue> { FreezeToken = FreezeToken };
        }

        /// <summary>
        /// Add a value to the list, optionally only for specified filter keys.
        /// </summary>
        /// <param name="value">Add this value.</param>
        /// <param name="onlyFor">Only return the value for specified keys.</param>
        public void Add(TValue value, params TKey[]? onlyFor)
        {
            // With no keys given, the value goes into the shared list and counts toward the gaps
            // recorded by later key-specific values.
            if (onlyFor == null || onlyFor.Length == 0)
            {
                _valuesForAllKeys.Add(value);
                _valuesForAllKeysCount++;
                return;
            }

            foreach (var key in onlyFor)
            {
                // A key listed twice in one call gets the value twice, as two entries.
                var keyEntry = _keySpecificValues.AddIfNotPresent(key, new KeyEntry());
                // Records how many all-key values came before this value, counted from the last
                // value stored for this key. Example: with two all-key values, an entry for key k,
                // then three more all-key values and a second k entry, the gaps are 2 and 3.
                keyEntry.ValueEntries.Add(new KeyEntry.KeySpecificValue(_valuesForAllKeysCount - keyEntry.ValuesIndex, value));
                // Remembers the all-key count at this point, so the next entry for the same key
                // stores only the gap since this one.
                keyEntry.ValuesIndex = _valuesForAllKeysCount;
            }
        }

        /// <summary>
        /// Get all values that apply for the specified key.
        /// </summary>
        /// <param name="key">Get all values that apply for this key.</param>
        /// <returns>A collection of values that apply for the key.</returns>
        public IEnumerable<TValue> For(TKey key)
        {
            // A null key, or a key with nothing of its own, sees only the shared values.
            if (key is null || !_keySpecificValues.TryGetValue(key, out var keyEntry))
                return _valuesForAllKeys;
            return ResolveKeySpecificValues(keyEntry);
        }

        public void Freeze() => FreezeToken.Freeze();

        public bool IsReadOnly() => FreezeToken.IsFrozen;

        /// <inheritdoc />
        public IEnumerator<KeyValuePair<TKey, IEnumerable<TValue>>> GetEnumerator()
        {
            // Enumerating freezes the list, so later calls to Add cannot shift the gaps the
            // results depend on.
            FreezeToken.Freeze();
            return EnumerateKeyValuePairs();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Merges the shared values with this key's values back into the order of the calls to Add.
        /// Each entry first yields its gap of shared values, then its own value, and any shared
        /// values left over come last.
        /// </summary>
        private IEnumerable<TValue> ResolveKeySpecificValues(KeyEntry keyEntry)
        {
            using var valuesEnumerator = _valuesForAllKeys.GetEnumerator();
            foreach (var keyEntryValueEntry in keyEntry.ValueEntries)
            {
                for (var i = 0; i < keyEntryValueEntry.NonKeySpecificValueCount; i++)
                {
                    valuesEnumerator.MoveNext();
                    yield return valuesEnumerator.Current;
                }

                yield return keyEntryValueEntry.Value;
            }

            while (valuesEnumerator.MoveNext())
                yield return valuesEnumerator.Current;
        }

        private IEnumerator<KeyValuePair<TKey, IEnumerable<TValue>>> EnumerateKeyValuePairs()
        {
            // The first pair uses the default key and holds the values shared by all keys.
            yield return new KeyValuePair<TKey, IEnumerable<TValue>>(default!, _valuesForAllKeys);
            using var enumerator = _keySpecificValues.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var (key, keyEntry) = enumerator.Current;
                yield return new KeyValuePair<TKey, IEnumerable<TValue>>(key!, ResolveKeySpecificValues(keyEntry));
            }
        }

        private record KeyEntry
        {
            public int ValuesIndex;
            public readonly List<KeySpecificValue> ValueEntries;

            public KeyEntry()
            {
                ValueEntries = new List<KeySpecificValue>();
            }

            public record KeySpecificValue(int NonKeySpecificValueCount, TValue Value);
        }
    }
}
