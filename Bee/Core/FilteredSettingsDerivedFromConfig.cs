using System;
using JetBrains.Annotations;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core;

/// <summary>
/// A collection of functions that modify settings, accessible with case sensitive keys. With keys of
/// type <see cref="TKey"/>, settings (type  <see cref="TSettings"/>), and configuration objects of type
/// <see cref="TConfig"/>.
/// </summary>
/// <typeparam name="TKey">Type of the filter keys.</typeparam>
/// <typeparam name="TSettings">Type of settings objects.</typeparam>
/// <typeparam name="TConfig">Type of configuration objects.</typeparam>
[PublicAPI, UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public class FilteredSettingsDerivedFromConfig<TKey, TSettings, TConfig> : IEnumerable<KeyValuePair<TKey, IEnumerable<Func<TConfig, TSettings, TSettings>>>>
{
    private readonly FilteredList<TKey, Func<TConfig, TSettings, TSettings>> _storage = new();

    /// <summary>
    /// Add a function that operates on the settings for the specified keys.
    /// </summary>
    /// <param name="func">The function to add.</param>
    /// <param name="onlyFor">Optionally only do this for the listed keys.</param>
    public void Add(Func<TSettings, TSettings> func, params TKey[] onlyFor)
    {
        // The configuration is ignored; the settings function is wrapped so it can be stored
        // beside the functions that do take it.
        _storage.Add((_, settings) => func(settings), onlyFor);
    }

    /// <summary>
    /// Add a function that operates on the settings and a configuration object from which they are derived
    /// for the specified keys.
    /// </summary>
    /// <param name="func">The function to add.</param>
    /// <param name="onlyFor">Optionally only do this for the listed keys.</param>
    public void Add(Func<TConfig, TSettings, TSettings> func, params TKey[] onlyFor)
    {
        _storage.Add(func, onlyFor);
    }

    /// <summary>
    /// Add a function that operates on the settings for the specified keys that are of a derived
    /// settings type.
    /// </summary>
    /// <typeparam name="TSettingDerived">A type of settings deriving from
    /// <see cref="TSettings"/></typeparam>
    /// <param name="func">The function to add.</param>
    /// <param name="onlyFor">Optionally only do this for the listed keys.</param>
    /// <remarks>If the object to operate on is not of the derived type, then the
    /// settings are returned unchanged.</remarks>
    public void Add<TSettingDerived>(Func<TSettingDerived, TSettingDerived> func, params TKey[] onlyFor)
        where TSettingDerived : TSettings
    {
        // Settings of any other type pass through unchanged. The cast through object is needed
        // because the compiler cannot convert the generic derived type straight back to TSettings.
        _storage.Add((_, settings) => settings is TSettingDerived setting ? (TSettings)(object)func(setting) : settings, onlyFor);
    }

    /// <summary>
    /// Add a function that operates on the settings and a configuration object from which they are derived
    /// for the specified keys that are of a derived settings type.
    /// </summary>
    /// <typeparam name="TSettingDerived">A type of settings deriving from
    /// <see cref="TSettings"/></typeparam>
    /// <param name="func">The function to add.</param>
    /// <param name="onlyFor">Optionally only do this for the listed keys.</param>
    /// <remarks>If the object to operate on is not of the derived type, then the
    /// settings are returned unchanged.</remarks>
    public void Add<TSettingDerived>(Func<TConfig, TSettingDerived, TSettingDerived> func, params TKey[] onlyFor)
        where TSettingDerived : TSettings
    {
        // This works like the single-argument derived overload, but the configuration is passed on
        // to the function.
        _storage.Add((npc, settings) => settings is TSettingDerived setting ? (TSettings)(object)func(npc, setting) : settings, onlyFor);
    }

    /// <summary>
    /// Modify the settings based on the provided settings object.
    /// </summary>
    /// <param name="settings">The base settings the modifications are built on.</param>
    /// <param name="key">Apply all modifiers that apply for this key.</param>
    /// <param name="configuration">The configuration object that applies to the settings.</param>
    /// <returns>The modified settings.</returns>
    public TSettings For(TSettings settings, TKey key, TConfig configuration)
    {
        // Functions run in the order they were added, and each one gets the result of the one
        // before. With no functions, the settings come back as given.
        return For(key, configuration).Aggregate(settings, (current, func) => func(current));
    }

    /// <summary>
    /// Get the functions that apply to the specified key, bound to the provided configuration.
    /// </summary>
    /// <param name="key">Query settings that apply for this key.</param>
    /// <param name="configuration">The configuration object that applies to the settings.</param>
    /// <returns>The functions of interest.</returns>
    public IEnumerable<Func<TSettings, TSettings>> For(TKey key, TConfig configuration)
    {
        // Each function captures the configuration. The result is lazy, so nothing runs until it
        // is enumerated.
        return For(key).Select(func => (Func<TSettings, TSettings>)(c => func(configuration, c)));
    }

    /// <summary>
    /// Get the functions that apply to the specified key.
    /// </summary>
    /// <param name="key">Get all functions that apply for this key.</param>
    /// <returns>A collection of functions that apply for the key.</returns>
    /// <remarks>To keep the configuration object details opaque to the user of this,
    /// it is recommended to use the overload taking a configuration object as well instead
    /// of this unless specialized behaviour is required.</remarks>
    public IEnumerable<Func<TConfig, TSettings, TSettings>> For(TKey key)
    {
        return _storage.For(key);
    }

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<TKey, IEnumerable<Func<TConfig, TSettings, TSettings>>>> GetEnumerator()
    {
        // Enumerating through this collection also freezes the inner list against further Add
        // calls.
        return _storage.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
