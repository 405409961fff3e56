using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

// ReSharper disable once CheckNamespace
namespace Bee.Core;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

/// <summary>
/// A dictionary that can be modified until it is frozen.
/// </summary>
// ReSharper disable once UnusedType.Global
[PublicAPI, UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public class FreezableDictionary<TKey, TValue> : FreezableCollection<Dictionary<TKey, TValue>, KeyValuePair<TKey, TValue>>
    , IDictionary<TKey, TValue>
{
    /// <summary>
    /// If the dictionary already has a value stored for the specified key, the value at the key is
    /// returned. Otherwise the provided default value is added to the dictionary and returned.
    /// </summary>
    /// <param name="key">Query if a value for this key is stored in
    /// the dictionary already. If not, add the default value at this key.</param>
    /// <param name="value">If no value is stored at the key in the dictionary,
    /// add this to the dictionary.</param>
    /// <returns>The value that was found (if there was one) or the
    /// default value (if none was found).</returns>
    public TValue AddIfNotPresent(TKey key, TValue value)
    {
        // Both lookup and insert go through the writing storage, so once frozen this throws even
        // when the key already exists.
        if (StorageForWriting.TryGetValue(key, out var v))
            return v;

        return StorageForWriting[key] = value;
    }

    /// <inheritdoc cref="AddIfNotPresent(TKey, TValue)"/>
    public TValue AddIfNotPresent(TKey key, Func<TValue> valueFactory)
    {
        // The factory is called only when the key is missing, which avoids building a value that
        // would not be used.
        if (StorageForWriting.TryGetValue(key, out var v))
            return v;

        return StorageForWriting[key] = valueFactory();
    }

    public void Add(TKey key, TValue value)
    {
        StorageForWriting.Add(key, value);
    }

    public bool Remove(TKey key)
    {
        return StorageForWriting.Remove(key);
    }

    public bool ContainsKey(TKey key)
    {
        return StorageForReading.ContainsKey(key);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        return StorageForReading.TryGetValue(key, out value);
    }

    public TValue this[TKey key]
    {
        get => StorageForReading[key];
        // The setter adds or overwrites, while Add throws on a duplicate key.
        set => StorageForWriting[key] = value;
    }

    public ICollection<TValue> Values => StorageForReading.Values;

    public ICollection<TKey> Keys => StorageForReading.Keys;
}
