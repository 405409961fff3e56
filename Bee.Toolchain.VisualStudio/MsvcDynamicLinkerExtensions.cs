/*
 * Gives an MSVC dynamic linker description fluent setters. Each call produces a record copy of the
 * receiver with one or two properties changed through `with`, then casts it back to the caller's
 * type T. The receiver is never mutated, so a chain such as
 * linker.WithStackSize(n).WithoutEntryPoint() can branch from a shared base. Most methods
 * overwrite a single property. The two sequence-valued setters add to what is already there. The
 * WithSourceLink pair switches between two fields and clears the other one.
 */
using Bee.NativeProgramSupport;
using NiceIO;
using System;
using System.Linq;

namespace Bee.Toolchain.VisualStudio
{
    public static class MsvcDynamicLinkerExtensions
    {
        public static T WithStackSize<T>(this T _this, int value) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {StackSize = value});

        /// <summary>
        /// Takes no argument and only turns the flag on; no method in this class turns it back off.
        /// </summary>
        public static T WithGenerateWindowsMetadata<T>(this T _this) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {GenerateWindowsMetadata = true});

        public static T WithSubSystemType<T>(this T _this, SubSystemType subSystem) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {SubSystem = subSystem});

        /// <summary>
        /// Only clears HasEntryPoint. WithEntryPoint sets EntryPointName alone and leaves this flag
        /// as it is.
        /// </summary>
        public static T WithoutEntryPoint<T>(this T _this) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {HasEntryPoint = false});

        public static T WithDefinitionFile<T>(this T _this, NPath defFile) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {DefinitionFile = defFile});

        /// <summary>
        /// Accumulates with Concat, which is deferred and not materialized here. Repeated calls
        /// nest Concat wrappers, which are enumerated whenever NoDefaultLibs is read. Duplicate
        /// names are kept.
        /// </summary>
        public static T WithNoDefaultLibs<T>(this T _this, params string[] value) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {NoDefaultLibs = _this.NoDefaultLibs.Concat(value)});

        public static T WithEntryPoint<T>(this T _this, string entryPointName) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {EntryPointName = entryPointName});

        public static T WithIncrementalLinking<T>(this T _this, IncrementalLinkingMode incrementalLinkingMode) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {IncrementalLinking = incrementalLinkingMode});

        /// <summary>
        /// Adds exactly one library per call via Append. Calling it twice with the same name keeps
        /// both entries.
        /// </summary>
        public static T WithDelayLoadImport<T>(this T _this, string libraryToDelayLoad) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {DelayLoadImport = _this.DelayLoadImport.Append(libraryToDelayLoad)});

        public static T WithStrippedSymbolsFile<T>(this T _this, bool enable) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {CreateStrippedSymbolsFile = enable});

        public static T WithDebugMode<T>(this T _this, LinkerDebugMode linkerDebugMode) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {LinkerDebugMode = linkerDebugMode});

        /// <summary>
        /// Each WithSourceLink overload clears the field set by the other, so only the most recent
        /// source-link choice in a chain remains set.
        /// </summary>
        public static T WithSourceLink<T>(this T _this, NPath sourceLinkFile) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {SourceLinkConfiguration = null, SourceLinkFile = sourceLinkFile});

        public static T WithSourceLink<T>(this T _this, SourceLinkConfiguration sourceLinkConfiguration) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {SourceLinkFile = null, SourceLinkConfiguration = sourceLinkConfiguration});

        public static T WithCompilerRuntimeLibrary<T>(this T _this, CompilerRuntimeLibrary compilerRuntimeLibrary) where T : MsvcDynamicLinker
            => (T)((MsvcDynamicLinker)_this with {CompilerRuntimeLibrary = compilerRuntimeLibrary});

        /// <summary>
        /// Forwards unchanged to WithCompilerRuntimeLibrary, so both methods produce identical
        /// copies.
        /// </summary>
        [Obsolete("Use WithCompilerRuntimeLibrary")]
        public static T WithCompilerRuntimeLibrary_workaround<T>(this T _this, CompilerRuntimeLibrary compilerRuntimeLibrary) where T : MsvcDynamicLinker
            => _this.WithCompilerRuntimeLibrary(compilerRuntimeLibrary);
    }
}
