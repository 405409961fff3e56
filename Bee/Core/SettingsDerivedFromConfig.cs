using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core;

/// <summary>
/// A collection of functions that operate on settings, defined in terms of settings of type
/// <see cref="TSettings"/>, configuration objects of type <see cref="TConfig"/>.
/// </summary>
/// <typeparam name="TSettings">Type of settings objects.</typeparam>
/// <typeparam name="TConfig">Type of configuration objects.</typeparam>
[PublicAPI, UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public class SettingsDerivedFromConfig<TSettings, TConfig> : IEnumerable<Func<TConfig, TSettings, TSettings>>
{
    /// <summary>
    /// Unlike the filtered types, there is no key here: every function applies to every query.
    /// </summary>
    private readonly FreezableList<Func<TConfig, TSettings, TSettings>> _storage = new();

    /// <summary>
    /// Add a function to modify the provided settings object.
    /// </summary>
    /// <param name="func">Function to add.</param>
    public void Add(Func<TSettings, TSettings> func)
    {
        _storage.Add((_, settings) => func(settings));
    }

    /// <summary>
    /// Add a function to modify the provided settings object, based on a configuration
    /// object that the settings object depends on.
    /// </summary>
    /// <param name="func">Function to add.</param>
    public void Add(Func<TConfig, TSettings, TSettings> func)
    {
        _storage.Add(func);
    }

    /// <summary>
    /// Add a function to modify the provided derived settings object.
    /// </summary>
    /// <typeparam name="TSettingsDerived">Type of settings that the function
    /// works on. Must be derived from <see cref="TSettings"/>.</typeparam>
    /// <param name="func">Function to add.</param>
    /// <remarks>The function will be given the object as the specified dervied settings type.
    /// If the settings object is not of this type, it remains unchanged.</remarks>
    public void Add<TSettingsDerived>(Func<TSettingsDerived, TSettingsDerived> func)
        where TSettingsDerived : TSettings
    {
        // Settings of any other type pass through unchanged. The cast goes through object because
        // TSettingsDerived does not convert directly to TSettings.
        _storage.Add((_, settings) => settings is TSettingsDerived setting ? (TSettings)(object)func(setting) : settings);
    }

    /// <summary>
    /// Add a function to modify the provided derived settings object based on the
    /// configuration object the settings depend on.
    /// </summary>
    /// <typeparam name="TSettingsDerived">Type of settings that the function
    /// works on. Must be derived from <see cref="TSettings"/>.</typeparam>
    /// <param name="func">Function to add.</param>
    /// <remarks>The function will be given the configuration object and the
    /// settings object as the specified derived settings type.
    /// If the settings object is not of this type, it remains unchanged.</remarks>
    public void Add<TSettingsDerived>(Func<TConfig, TSettingsDerived, TSettingsDerived> func)
        where TSettingsDerived : TSettings
    {
        _storage.Add((config, settings) => settings is TSettingsDerived setting ? (TSettings)(object)func(config, setting) : settings);
    }

    /// <summary>
    /// Apply the functions stored in this collection to the settings, in effect
    /// modifying them according to the functions defined.
    /// </summary>
    /// <param name="settings">The settings object to modify.</param>
    /// <param name="config">The configuration object that this settings object applies to. Provided
    /// to functions which use the values to alter the settings object which they act on.</param>
    /// <returns>The modified settings object.</returns>
    /// <remarks>Depending on what was added to this collection earlier, those functions are
    /// either applied, or return the settings object unchanged.</remarks>
    public TSettings For(TSettings settings, TConfig config)
    {
        // Functions are applied in the order they were added, each one receiving the previous
        // result. With none stored, the settings are returned as given.
        return For(config).Aggregate(settings, (current, func) => func(current));
    }

    /// <summary>
    /// Get all functions in this collection that apply to the provided configuration object.
    /// </summary>
    /// <param name="config">The configuration object that this settings object applies to. Provided
    /// to functions which use the values to alter the settings object which they act on.</param>
    /// <returns>A collection of functions that operate on a settings object, based on the
    /// provided configuration.</returns>
    /// <remarks>This method can be used to obtain the functions for configuration, without
    /// providing any settings.
    /// </remarks>
    public IEnumerable<Func<TSettings, TSettings>> For(TConfig config)
    {
        // The check happens right away, even though the functions are only bound lazily.
        if (config is null)
            throw new ArgumentNullException(nameof(config), "Configuration object cannot be null.");
        return _storage.Select(func => (Func<TSettings, TSettings>)(settings => func(config, settings)));
    }

    /// <inheritdoc/>
    public IEnumerator<Func<TConfig, TSettings, TSettings>> GetEnumerator()
    {
        return _storage.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
