/*
 * Gives MSVC compiler settings fluent setters that never change the receiver. Each method copies
 * the receiver with one property changed, using a record `with` expression, and returns the copy
 * as the caller's own type T. Derived settings types therefore keep their type through a chain.
 * Calls can come in any order. WithWinRTAssembly adds to the existing value, and every other
 * method overwrites its property.
 */
using Bee.NativeProgramSupport;
using NiceIO;
using System.Linq;

namespace Bee.Toolchain.VisualStudio
{
    /// <summary>
    /// A settings instance can be shared and branched into several variants, because each call
    /// returns a new copy.
    /// </summary>
    public static class MsvcCompilerSettingsExtensions
    {
        /// <summary>
        /// The `with` expression's static type is MsvcCompilerSettings, so the result is cast back
        /// to T. A record's `with` copies through its virtual clone, so the copy keeps the
        /// receiver's runtime type and the cast succeeds for derived types.
        /// </summary>
        public static T WithPDB<T>(this T _this, NPath pdb) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {PDB = pdb});

        public static T WithDebugInformationFormat<T>(this T _this, DebugInformationFormat value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {DebugInformationFormat = value});

        public static T WithAbsolutePathsInDiagnostics<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {AbsolutePathsInDiagnostics = value});

        public static T WithWinRTExtensions<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {WinRTExtensions = value});

        /// <summary>
        /// Appends rather than replaces. Calling with {a} and then {b} yields the existing entries
        /// plus a and b, and duplicates are kept. ToArray builds a new array, so the copy does not
        /// share a sequence with the receiver. Passing no paths gives a new array with the same
        /// contents.
        /// </summary>
        public static T WithWinRTAssembly<T>(this T _this, params NPath[] value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {WinRTAssemblies = _this.WinRTAssemblies.Concat(value).ToArray()});

        public static T WithUnicode<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {Unicode = value});

        public static T WithIteratorDebugging<T>(this T _this, IteratorDebugging value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {IteratorDebugging = value});

        public static T WithAdditionalSecurityChecks<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {AdditionalSecurityChecks = value});

        public static T WithExceptionSettings<T>(this T _this, ExceptionSettings value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {ExceptionSettings = value});

        public static T WithFavorArchitectureSpecifics<T>(this T _this, FavorArchitectureSpecifics value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {FavorArchitectureSpecifics = value});

        public static T WithVZeroUpperInstruction<T>(this T _this, VZeroUpperInstruction value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {VZeroUpperInstruction = value});

        /// <summary>
        /// Boolean setters like this one replace the flag outright, so passing false turns off a
        /// setting enabled earlier in the chain.
        /// </summary>
        public static T WithJustMyCode<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {JustMyCode = value});

        public static T WithDoNotAliasARM64NeonTypes<T>(this T _this, bool value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {DoNotAliasARM64NeonTypes = value});

        public static T WithWarningLevel<T>(this T _this, WarningLevel value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {WarningLevel = value});

        /// <summary>
        /// No range check happens here; zero or negative values are stored as given.
        /// </summary>
        public static T WithPCHMemoryLimit<T>(this T _this, int value) where T : MsvcCompilerSettings
            => (T)((MsvcCompilerSettings)_this with {PCHMemoryLimit = value});

    }

}
