/*
 * Describes what a native program uses under a configuration: compiler and linker settings,
 * include directories, defines, sources, libraries and extra inputs. Many of these come in a
 * per-file filtered form and a transitive form. The nested generic classes fix the configuration
 * type of their config-derived bases to NativeProgramConfiguration. Condition decides whether a
 * property set applies to a configuration, and the generic subclass narrows it to one
 * configuration type.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Core
{
    public partial class NativeProgramProperties
    {
        /// <summary>
        /// Accepts every configuration unless replaced.
        /// </summary>
        public Func<NativeProgramConfiguration, bool> Condition { get; init; } = delegate { return true; };
        public PerFileFilteredSettings<CLikeCompilerSettings> CompilerSettings { get; init; }
        public Settings<CLikeCompilerSettings> TransitiveCompilerSettings { get; init; }
        public PerFileFilteredSettings<ObjectFileLinker> LinkerSettings { get; init; }
        public Settings<ObjectFileLinker> TransitiveLinkerSettings { get; init; }
        public ValuesCollection<NPath> TransitiveIncludeDirectories { get; init; }
        public PerFileFilteredValues<NPath> IncludeDirectories { get; init; }
        public ValuesCollection<string> TransitiveDefines { get; init; }
        public PerFileFilteredValues<string> Defines { get; init; }
        public ValuesCollection<NPath> Sources { get; init; }
        public ValuesCollection<NPath> NonLumpableSources { get; init; }
        public ValuesCollection<ILibrary> PublicLibraries { get; init; }
        public ValuesCollection<ILibrary> Libraries { get; init; }
        public PerFileFilteredValues<NPath> AdditionalInputs { get; init; }
        public class PerFileFilteredSettings<T> : FilteredSettingsDerivedFromConfig<NPath, T, NativeProgramConfiguration> {}
        public class Settings<T> : SettingsDerivedFromConfig<T, NativeProgramConfiguration> {}
        public class PerFileFilteredValues<T> : FilteredValuesDerivedFromConfig<NPath, T, NativeProgramConfiguration> {}
        public class ValuesCollection<T> : ValuesDerivedFromConfig<T, NativeProgramConfiguration> {}
        public class PropertiesList : FreezableCollection<List<NativeProgramProperties>, NativeProgramProperties> {}
        public PropertiesList Properties { get; init; }
    }

    public class NativeProgramProperties<T> : NativeProgramProperties where T : NativeProgramConfiguration
    {
        /// <summary>
        /// Typed predicate; the base Condition is built from it.
        /// </summary>
        public Func<T,bool> Condition { get; init; }

        public NativeProgramProperties(Func<T, bool> condition = null) : base(null)
        {
            // A null condition means every configuration of type T matches.
            Condition = condition ?? (a => true);
            // Configurations not of type T never match. The lambda reads Condition at call time,
            // so a value set in an object initializer after this constructor still takes effect.
            base.Condition = c => (c is T t && Condition(t));
        }
    }
}
