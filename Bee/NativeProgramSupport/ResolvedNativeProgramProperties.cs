/*
 * Resolves a native program's settings for one configuration into lazily built collections. The
 * constructor flattens the program's tree of property blocks, keeping only blocks whose Condition
 * holds for the configuration. It then wires every collection as a Cached or CachedDistinct, which
 * is computed on first enumeration. Transitive values are pulled from public native-program
 * libraries through their own ResolvedNativeProgramProperties, while the private Internal* values
 * gather what non-public libraries export. Per-file queries and the compiler and linker chains
 * then combine these layers in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public class ResolvedNativeProgramProperties
    {
        public NativeProgram Program { get; }
        public NativeProgramConfiguration Configuration { get; }
        public Cached<ILibrary> Libraries { get; }
        public Cached<ILibrary> PublicLibraries { get; }
        public CachedDistinct<NPath> Sources { get; }
        public CachedDistinct<NPath> NonLumpableSources { get; }
        public CachedDistinct<NativeProgramAsLibraryAndConfiguration> NativeProgramLibraries { get; }
        public CachedDistinct<NativeProgramAsLibraryAndConfiguration> NativeProgramPublicLibraries { get; }
        public CachedDistinct<NativeProgramAsLibraryAndConfiguration> NativeProgramLibrariesAndPublicLibraries { get; }
        public CachedDistinct<string> TransitiveDefines { get; }
        public CachedDistinct<NPath> TransitiveIncludeDirectories { get; }
        public Cached<Func<CLikeCompilerSettings, CLikeCompilerSettings>> TransitiveCompilerSettings { get; }
        public Cached<Func<ObjectFileLinker, ObjectFileLinker>> TransitiveLinkerSettings { get; }
        public CachedDistinct<NativeProgramAsLibraryAndConfiguration> TransitiveNativeProgramLibraries { get; }
        /// <summary>
        /// Lists matching property blocks' inputs for the file first, then the program's own
        /// per-file inputs. Duplicates are dropped, keeping the first occurrence.
        /// </summary>
        public IEnumerable<NPath> AdditionalInputsFor(NPath sourceFile) => Resolve(npp => npp.AdditionalInputs, Program.PerFileAdditionalInputs, sourceFile).Distinct();
        /// <summary>
        /// Order of the result: property-block values for the file, the program-wide directories,
        /// the program's per-file directories, then directories exported by private libraries, then
        /// the public ones. Distinct keeps each path at its first position, so earlier layers
        /// decide the order.
        /// </summary>
        public IEnumerable<NPath> IncludeDirectoriesFor(NPath sourceFile) => new[]{ Resolve(npp => npp.IncludeDirectories, InternalProgramIncludeDirectories, Program.PerFileIncludeDirectories, sourceFile),
                                      InternalTransitiveIncludeDirectories, TransitiveIncludeDirectories }.SelectMany(e => e).Distinct();
        /// <summary>
        /// Built in the same layer order as IncludeDirectoriesFor, with defines in place of
        /// directories.
        /// </summary>
        public IEnumerable<string> DefinesFor(NPath sourceFile) => new[] { Resolve(npp => npp.Defines, InternalProgramDefines, Program.PerFileDefines, sourceFile),
                                      InternalTransitiveDefines, TransitiveDefines }.SelectMany(e => e).Distinct();

        /// <summary>
        /// Each entry is a function that takes settings and returns settings, applied in sequence.
        /// The order is public-library and own exported settings, then settings exported by private
        /// libraries, then the program's own, and finally per-file settings from property blocks. A
        /// later function sees the earlier results, so it can replace a value set before it.
        /// </summary>
        public CLikeCompilerSettings CompilerSettingsFor(CLikeCompilerSettings settings, NPath sourceFile)
        {
            settings = TransitiveCompilerSettings.Aggregate(settings, (current, func) => func(current)); // transitive directly depending libs
            settings = InternalTransitiveCompilerSettings.Aggregate(settings, (current, func) => func(current)); // transitive via other libs
            settings = Program.CompilerSettings().For(Configuration, settings, sourceFile);
            return Properties.SelectMany(npp => npp.CompilerSettings.For(sourceFile, Configuration)).Aggregate(settings, (current, func) => func(current));
        }

        /// <summary>
        /// Same layering as CompilerSettingsFor, except that per-property settings are selected by
        /// output file rather than source file.
        /// </summary>
        public ObjectFileLinker LinkerSettingsFor(ObjectFileLinker linker, NPath outputFile)
        {
            linker = TransitiveLinkerSettings.Aggregate(linker, (current, func) => func(current)); // transitive libs
            linker = InternalTransitiveLinkerSettings.Aggregate(linker, (current, func) => func(current)); // transitive via other libs
            linker = Program.LinkerSettings().For(Configuration, linker, outputFile);
            return Properties.SelectMany(npp => npp.LinkerSettings.For(outputFile, Configuration)).Aggregate(linker, (current, func) => func(current));
        }

        /// <summary>
        /// Holds values exported by libraries in Libraries. They shape this program's own compile
        /// and link, but they are never passed on to dependants, because the Transitive*
        /// collections draw only on NativeProgramPublicLibraries.
        /// </summary>
        private CachedDistinct<string> InternalTransitiveDefines { get; }
        private CachedDistinct<NPath> InternalTransitiveIncludeDirectories { get; }
        private Cached<Func<CLikeCompilerSettings, CLikeCompilerSettings>> InternalTransitiveCompilerSettings { get; }
        private Cached<Func<ObjectFileLinker, ObjectFileLinker>> InternalTransitiveLinkerSettings { get; }
        private CachedDistinct<NPath> InternalProgramIncludeDirectories { get; }
        private CachedDistinct<string> InternalProgramDefines { get; }
        /// <summary>
        /// Flattened property blocks in depth-first pre-order, each parent before its children. The
        /// list is filled only in the constructor.
        /// </summary>
        FreezableList<NativeProgramProperties> Properties { get; } = new();

        public ResolvedNativeProgramProperties(NativeProgram program, NativeProgramConfiguration config)
        {
            // A block whose Condition fails is skipped together with all its nested blocks. This
            // works only because calls happen after Configuration is assigned.
            void AddIfCompatible(NativeProgramProperties npp)
            {
                if(!npp.Condition(Configuration))
                    return;

                Properties.Add(npp);
                foreach (var x in npp.Properties)
                    AddIfCompatible(x);
            }

            Program = program;
            Configuration = config;

            foreach (var x in program.Properties)
                AddIfCompatible(x);

            // Every lambda captures this and runs only on first enumeration. Construction
            // therefore never recurses into libraries, and the order of these assignments does not
            // matter, as long as all are set before anything is enumerated.
            Sources = new CachedDistinct<NPath>(() => Resolve(npp => npp.Sources, Program.Sources));
            NonLumpableSources = new CachedDistinct<NPath>(() => Resolve(npp => npp.NonLumpableSources, Program.NonLumpableFiles));
            // Plain Cached, so duplicate libraries are kept here.
            Libraries = new Cached<ILibrary>(() => Resolve(npp => npp.Libraries, Program.Libraries));
            PublicLibraries = new Cached<ILibrary>(() => Resolve(npp => npp.PublicLibraries, Program.PublicLibraries));
            // Libraries that are not NativeProgramAsLibrary are dropped. Each one kept is paired
            // with this program's configuration.
            NativeProgramPublicLibraries = new CachedDistinct<NativeProgramAsLibraryAndConfiguration>(() => PublicLibraries.OfType<NativeProgramAsLibrary>().Select(l => new NativeProgramAsLibraryAndConfiguration(l, Configuration)));
            NativeProgramLibraries = new CachedDistinct<NativeProgramAsLibraryAndConfiguration>(() => Libraries.OfType<NativeProgramAsLibrary>().Select(l => new NativeProgramAsLibraryAndConfiguration(l, Configuration)));
            NativeProgramLibrariesAndPublicLibraries = new CachedDistinct<NativeProgramAsLibraryAndConfiguration>(() =>
            {
                var res = new List<NativeProgramAsLibraryAndConfiguration>();
                res.AddRange(NativeProgramLibraries);
                res.AddRange(NativeProgramPublicLibraries);
                return res;
            });

            // Own exported defines come first, followed by each public library's
            // TransitiveDefines. These recurse down chains of public dependencies: if A publicly
            // uses B and B publicly uses C, A's list includes C's defines.
            TransitiveDefines = new CachedDistinct<string>(() =>
            {
                var res = new List<string>();
                res.AddRange(Resolve(npp => npp.TransitiveDefines, Program.PublicDefines));
                res.AddRange(NativeProgramPublicLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveDefines));
                return res;
            });

            TransitiveIncludeDirectories = new CachedDistinct<NPath>(() =>
            {
                var res = new List<NPath>();
                res.AddRange(Resolve(npp => npp.TransitiveIncludeDirectories, Program.PublicIncludeDirectories));
                res.AddRange(NativeProgramPublicLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveIncludeDirectories));
                return res;
            });

            // Unlike defines, library-exported settings come before this program's own property
            // blocks' exported settings.
            TransitiveCompilerSettings = new Cached<Func<CLikeCompilerSettings, CLikeCompilerSettings>>(() =>
            {
                var res = new List<Func<CLikeCompilerSettings, CLikeCompilerSettings>>();
                res.AddRange(NativeProgramPublicLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveCompilerSettings));
                res.AddRange(Properties.SelectMany(npp => npp.TransitiveCompilerSettings.For(Configuration)));
                return res;
            });

            TransitiveLinkerSettings = new Cached<Func<ObjectFileLinker, ObjectFileLinker>>(() =>
            {
                var res = new List<Func<ObjectFileLinker, ObjectFileLinker>>();
                res.AddRange(NativeProgramPublicLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveLinkerSettings));
                res.AddRange(Properties.SelectMany(npp => npp.TransitiveLinkerSettings.For(Configuration)));
                return res;
            });

            // Each private library contributes its whole TransitiveDefines, including whatever
            // reaches it through its own public libraries.
            InternalTransitiveDefines = new CachedDistinct<string>(() => NativeProgramLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveDefines));
            InternalTransitiveIncludeDirectories = new CachedDistinct<NPath>(() => NativeProgramLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveIncludeDirectories));
            InternalTransitiveCompilerSettings = new Cached<Func<CLikeCompilerSettings, CLikeCompilerSettings>>(() => NativeProgramLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveCompilerSettings));
            InternalTransitiveLinkerSettings = new Cached<Func<ObjectFileLinker, ObjectFileLinker>>(() => NativeProgramLibraries.SelectMany(l => l.ResolvedNativeProgramProperties.TransitiveLinkerSettings));
            // Each direct library, public or private, is followed by its own transitive closure.
            // After Distinct, the result is every reachable native-program library in depth-first
            // order, with the first occurrence kept.
            TransitiveNativeProgramLibraries = new CachedDistinct<NativeProgramAsLibraryAndConfiguration>(() =>  NativeProgramLibrariesAndPublicLibraries.SelectMany(lib => { var res = new List<NativeProgramAsLibraryAndConfiguration> { lib }; res.AddRange(lib.ResolvedNativeProgramProperties.TransitiveNativeProgramLibraries); return res; }));

            // Program-wide values filtered to this configuration. They only feed the per-file
            // queries above.
            InternalProgramIncludeDirectories = new CachedDistinct<NPath>(() => Program.IncludeDirectories.For(Configuration));
            InternalProgramDefines = new CachedDistinct<string>(() => Program.Defines.For(Configuration));
        }

        /// <summary>
        /// Property-block values first, then the program's. This step does no de-duplication;
        /// callers wrap it in CachedDistinct where needed.
        /// </summary>
        IEnumerable<T> Resolve<T>(Func<NativeProgramProperties, NativeProgramProperties.ValuesCollection<T>> propertiesData, CollectionWithConditions<T, NativeProgramConfiguration> programData)
        {
            var res = new List<T>();
            res.AddRange(Properties.SelectMany(p => propertiesData(p).For(Configuration)));
            res.AddRange(programData.For(Configuration));
            return res;
        }

        /// <summary>
        /// With a null file, the program's per-file data is skipped, but the property blocks are
        /// still queried with null.
        /// </summary>
        IEnumerable<T> Resolve<T>(Func<NativeProgramProperties, NativeProgramProperties.PerFileFilteredValues<T>> propertiesData, KeyedCollectionWithConditions<NPath, T, NativeProgramConfiguration> programData, NPath file)
        {
            var res = new List<T>();
            res.AddRange(Properties.SelectMany(p => propertiesData(p).For(file, Configuration)));
            res.AddRange(file == null ? Array.Empty<T>() : programData.For(file, Configuration));
            return res;
        }

        /// <summary>
        /// Three layers: per-file property-block values, then the program-wide values as given,
        /// then the program's per-file values, the last skipped when file is null.
        /// </summary>
        IEnumerable<T> Resolve<T>(Func<NativeProgramProperties, NativeProgramProperties.PerFileFilteredValues<T>> propertiesData, IEnumerable<T> programWideData, KeyedCollectionWithConditions<NPath, T, NativeProgramConfiguration> programPerFileData, NPath file)
        {
            var res = new List<T>();
            res.AddRange(Properties.SelectMany(p => propertiesData(p).For(file, Configuration)));
            res.AddRange(programWideData);
            res.AddRange(file == null ? Array.Empty<T>() : programPerFileData.For(file, Configuration));
            return res;
        }

        /// <summary>
        /// Lazy&lt;List&lt;T&gt;&gt; runs the factory once and copies its result into a list.
        /// Repeated enumeration then returns the same items without recomputing anything.
        /// </summary>
        public class Cached<T> : IEnumerable<T>
        {
            readonly Lazy<List<T>> _values;
            public Cached(Func<IEnumerable<T>> func)
            {
                _values = new Lazy<List<T>>(() => {var l = new List<T>(); l.AddRange(func()); return l;});
            }

            public IEnumerator<T> GetEnumerator() => _values.Value.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class CachedDistinct<T> : Cached<T>
        {
            /// <summary>
            /// Distinct runs inside the factory, so de-duplication happens once when the list is
            /// built and keeps the order of first occurrences.
            /// </summary>
            public CachedDistinct(Func<IEnumerable<T>> func) : base(() => func().Distinct()) { }
        }
    }
}
