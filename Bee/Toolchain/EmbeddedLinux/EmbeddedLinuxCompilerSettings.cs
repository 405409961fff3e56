/*
 * Holds the EmbeddedLinux-specific Clang options as an immutable record and turns them into
 * command-line flags. Each option is folded into the settings hash, so changing it changes
 * compilation identity. Flag generation first requires an EmbeddedLinuxSdk, then emits the base
 * Clang flags, then adds architecture-dependent and option-driven flags. The With* extensions
 * return modified copies instead of mutating the settings.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.LLVM;
using Bee.Tools;
using NiceIO;
using System;
using System.Collections.Generic;


namespace Bee.Toolchain.EmbeddedLinux
{
    public record EmbeddedLinuxCompilerSettings : ClangCompilerSettings
    {
        /// <summary>
        /// The direct cast throws if the Sdk is some other SDK type; `?.` yields null only when Sdk
        /// is null.
        /// </summary>
        protected override NPath GccToolchain(ClangCompiler compiler)
        {
            return ((EmbeddedLinuxSdk)compiler.Sdk)?.GccToolchain;
        }

        protected override string Target(ClangCompiler compiler)
        {
            return ((EmbeddedLinuxSdk)compiler.Sdk)?.Target;
        }

        /// <summary>
        /// ARMv7 builds use Thumb unless this is set to false, in which case -marm is emitted.
        /// </summary>
        public bool Thumb { get; internal init; } = true;
        public string MArch { get; internal init; } = "";
        public string MTune { get; internal init; } = "";
        public string MCPU { get; internal init; } = "";
        /// <summary>
        /// The default is applied only to C++ compiles, as checked when flags are generated.
        /// </summary>
        public string StdLib { get; internal init; } = "libstdc++";


        /// <summary>
        /// Each extra option is appended after the base hash, so two settings that differ only in
        /// Thumb, MArch, MTune, MCPU or StdLib hash differently.
        /// </summary>
        protected override void HashSettingsRelevantForCompilation(ref KnuthHash knuth)
        {
            base.HashSettingsRelevantForCompilation(ref knuth);
            knuth.Add(Thumb);
            knuth.Add(MArch);
            knuth.Add(MTune);
            knuth.Add(MCPU);
            knuth.Add(StdLib);
        }

        /// <summary>
        /// Because this is an iterator, the SDK type check and its exception run on first
        /// enumeration, not when the method is called.
        /// </summary>
        protected override IEnumerable<string> CommandLineFlagsFor(CLikeCompiler compiler, NPath target)
        {
            var embeddedLinuxSdk = compiler.Sdk as EmbeddedLinuxSdk ??
                throw new ArgumentNullException("EmbeddedLinuxCompiler must use an EmbeddedLinuxSdk");

            foreach (var f in base.CommandLineFlagsFor(compiler, target))
                yield return f;

            if (compiler.TargetArchitecture is x86Architecture)
                yield return "-mfpmath=sse";
            if (compiler.TargetArchitecture is ARMv7Architecture)
            {
                yield return Thumb ? "-mthumb" : "-marm";
                // The cortex-a5 default is used only when MCPU is empty; otherwise the explicit
                // -mcpu is emitted further down. For example, ARMv7 with default settings yields
                // -mthumb, -mcpu=cortex-a5, -faligned-new, -pthread, -funwind-tables.
                if (string.IsNullOrEmpty(MCPU))
                    yield return "-mcpu=cortex-a5";
                yield return "-faligned-new";
            }

            yield return "-pthread";

            if ((compiler.TargetArchitecture is ARMv7Architecture) || (compiler.TargetArchitecture is Arm64Architecture))
                yield return "-funwind-tables";

            // The flag is added only for Arm64 when the SDK version's Build component is 12 or
            // higher; for example, Build 11 omits it.
            if ((compiler.TargetArchitecture is Arm64Architecture) && compiler.Sdk.Version.Build >= 12)
                yield return "-mno-outline-atomics";

            if (!string.IsNullOrEmpty(MArch))
                yield return "-march=" + MArch;

            if (!string.IsNullOrEmpty(MTune))
                yield return "-mtune=" + MTune;

            if (!string.IsNullOrEmpty(MCPU))
                yield return "-mcpu=" + MCPU;

            // C compiles never receive -stdlib, even with StdLib set.
            if (!string.IsNullOrEmpty(StdLib) && Language == Language.CPP)
                yield return "-stdlib=" + StdLib;
        }
    }

    public static class EmbeddedLinuxCompilerSettingsExtensions
    {
        public static T WithThumb<T>(this T _this, bool value) where T : EmbeddedLinuxCompilerSettings
        {
            // `with` clones the record's runtime type, so casting the copy back to T succeeds for
            // derived settings records.
            var t = (EmbeddedLinuxCompilerSettings)_this with { Thumb = value };
            return (T)t;
        }

        public static T WithTargetArchitecture<T>(this T _this, string value) where T : EmbeddedLinuxCompilerSettings
        {
            var t = (EmbeddedLinuxCompilerSettings)_this with { MArch = value };
            return (T)t;
        }

        public static T WithTuneForProcessor<T>(this T _this, string value) where T : EmbeddedLinuxCompilerSettings
        {
            var t = (EmbeddedLinuxCompilerSettings)_this with { MTune = value };
            return (T)t;
        }

        public static T WithTargetProcessor<T>(this T _this, string value) where T : EmbeddedLinuxCompilerSettings
        {
            var t = (EmbeddedLinuxCompilerSettings)_this with { MCPU = value };
            return (T)t;
        }

        public static T WithStandardLibrary<T>(this T _this, string value) where T : EmbeddedLinuxCompilerSettings
        {
            var t = (EmbeddedLinuxCompilerSettings)_this with { StdLib = value };
            return (T)t;
        }
    }
}
