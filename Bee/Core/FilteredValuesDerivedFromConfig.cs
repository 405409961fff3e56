using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core;

/// <summary>
/// A collection of values and functions that return values, accessible with case sensitive keys.
/// With keys of type <see cref="TKey"/>, values and values returned from the function by type
/// <see cref="TValue"/>, and configuration objects of type <see cref="TConfig"/>.
/// </summary>
/// <typeparam name="TKey">Type of the filter keys.</typeparam>
/// <typeparam name="TValue">Type of the values and returned values.</typeparam>
/// <typeparam name="TConfig">Type of configuration objects.</typeparam>
[PublicAPI, UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public class FilteredValuesDerivedFromConfig<TKey, TValue, TConfig> : IEnumerable<KeyValuePair<TKey, IEnumerable<Func<TConfig, IEnumerable<TValue>>>>>
{
    private readonly FilteredList<TKey, Func<TConfig, IEnumerable<TValue>>> _storage = new();

    /// <summary>
    /// Add an object or a collection of objects for the provided keys.
    /// </summary>
    /// <param name="value">Value(s) to add.</param>
    /// <param name="onlyFor">Optionally only provide the object(s) for the
    /// specified key(s).</param>
    public void Add(TValue value, params TKey[] onlyFor)
    {
        // A single value is wrapped in a one-item collection so every entry has the same shape.
        _storage.Add(_ => [value], onlyFor);
    }

    /// <inheritdoc cref="Add(TValue, TKey[])"/>
    public void Add(IEnumerable<TValue> values, params TKey[] onlyFor)
    {
        // The collection is kept as given and only read when queried, so later changes to it show
        // up in the results.
        _storage.Add(_ => values, onlyFor);
    }

    /// <summary>
    /// Add a function that returns values based on a configuration object.
    /// </summary>
    /// <param name="valueDependingOnConfig">Function to give values depending on a
    /// configuration object that is passed when querying the instance.</param>
    /// <param name="onlyFor">Optionally only provide the object(s) for the
    /// specified key(s).</param>
    public void Add(Func<TConfig, TValue> valueDependingOnConfig, params TKey[] onlyFor)
    {
        _storage.Add(config => [valueDependingOnConfig(config)], onlyFor);
    }

    /// <summary>
    /// Add a function that returns a collection of values based on a configuration object.
    /// </summary>
    /// <param name="valuesDependingOnConfig">Function to give a collection of values
    /// depending on a configuration object that is passed when querying the instance.</param>
    /// <param name="onlyFor">Optionally only provide the object(s) for the
    /// specified key(s).</param>
    public void Add(Func<TConfig, IEnumerable<TValue>> valuesDependingOnConfig, params TKey[] onlyFor)
    {
        _storage.Add(valuesDependingOnConfig, onlyFor);
    }

    /// <summary>
    /// Get the values that apply for the specified key based on the provided configuration object.
    /// </summary>
    /// <param name="key">Get all values that apply for this key.</param>
    /// <returns>A collection of values that apply for the key.</returns>
    /// <param name="config">Values may depend on a configuration
    /// object, this is the object that is used to resolve this.</param>
    public IEnumerable<TValue> For(TKey key, TConfig config)
    {
        // The null check runs when the method is called, not when the result is enumerated.
        if (config is null)
            throw new ArgumentNullException(nameof(config), "Configuration object cannot be null.");
        // Each entry's values are flattened in order of addition. The functions run again every
        // time the result is enumerated.
        return For(key).SelectMany(func => func(config));
    }

    /// <summary>
    /// Get the values that apply for the specified key.
    /// </summary>
    /// <param name="key">Get all values that apply for this key.</param>
    /// <returns>A collection of values that apply for the key.</returns>
    /// <remarks>To keep the configuration object details opaque to the user of this,
    /// it is recommended to use the overload taking a configuration object as well instead
    /// of this unless specialized behaviour is required.</remarks>
    public IEnumerable<Func<TConfig, IEnumerable<TValue>>> For(TKey key)
    {
        return _storage.For(key);
    }

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<TKey, IEnumerable<Func<TConfig, IEnumerable<TValue>>>>> GetEnumerator()
    {
        return _storage.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
