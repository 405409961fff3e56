/*
 * Adds Embedded Linux compiler and linker settings to native programs and builds toolchains from
 * fixed or user-given paths. Settings are registered as pairs of a predicate and a change, and
 * each predicate tests whether a configuration's toolchain targets this platform and, where
 * needed, a given architecture. Toolchains come from two sources. PinnedToolchainFor uses a
 * dependencies directory laid out with host-specific LLVM and per-architecture SDK folders.
 * UserAvailableToolchainFor uses explicit toolchain and sysroot paths and falls back to the pinned
 * layout. Both use the provider's fixed glibc and clang versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using Bee.Tools;

namespace Bee.Toolchain.EmbeddedLinux
{
    public static class EmbeddedLinuxPlatformBuildLogic
    {
        public static Platform EmbeddedLinuxPlatform { get; } = new Bee.Core.EmbeddedLinuxPlatform();

        /// <summary>
        /// The common defines, unwind tables and DWARF 4 debug info apply to every Embedded Linux
        /// configuration. The predicates below then add an architecture macro and matching machine
        /// flags. For example, an x86 configuration gets TARGET_X86 and -m32 on top of the common
        /// set.
        /// </summary>
        static void AddToolChainDefinesTo(NativeProgram program)
        {
            var compilerSettings = program.CompilerSettingsForEmbeddedLinux();
            compilerSettings
                .Add(IsEmbeddedLinux, c => c
                    .WithDefines(new[] { "_GNU_SOURCE", "LINUX", "__STDC_FORMAT_MACROS", "__linux__" })
                    .WithGenerateUnwindTables(true)
                    .WithCustomFlags(new[] { "-g", "-gdwarf-4" })
                );
            compilerSettings.Add(ForMyPlatformIfX86, c => c.WithDefines(new[] { "TARGET_X86" }));
            compilerSettings.Add(ForMyPlatformIfX64, c => c.WithDefines(new[] { "TARGET_AMD64" }));
            compilerSettings.Add(ForMyPlatformIfArmv7, c => c.WithDefines(new[] { "TARGET_ARM" }));
            compilerSettings.Add(ForMyPlatformIfArm64, c => c.WithDefines(new[] { "TARGET_ARM64" }));
            compilerSettings.Add(ForMyPlatformIfArmv7, c => c.WithCustomFlags(new[] { "-march=armv7-a" }));
            compilerSettings.Add(ForMyPlatformIfX64, c => c.WithCustomFlags(new[] { "-m64" }));
            compilerSettings.Add(ForMyPlatformIfX86, c => c.WithCustomFlags(new[] { "-m32" }));
        }

        /// <summary>
        /// The linker exports all dynamic symbols and keeps debug symbols in the binary instead of
        /// splitting them out or placing them beside it, for every Embedded Linux configuration.
        /// </summary>
        public static void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            AddToolChainDefinesTo(program);

            var dynamicLinkerSettings = program.DynamicLinkerSettingsForEmbeddedLinux();
            dynamicLinkerSettings.Add(IsEmbeddedLinux, l => l
                .WithCustomFlags(new[] { "-Wl,--export-dynamic" })
                .WithSplitOutStrippedSymbols(false)
                .WithPutDebugSymbolsNextToExecutable(false));
        }

        public static void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
        }

        /// <summary>
        /// This compares against the single EmbeddedLinuxPlatform instance held by this class,
        /// which the SDK and locator classes also return as their Platform.
        /// </summary>
        public static bool IsEmbeddedLinux(NativeProgramConfiguration c) =>
            c.ToolChain.Platform == EmbeddedLinuxPlatform;

        public static bool ForMyPlatformIfX86(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture.IsX86;
        public static bool ForMyPlatformIfX64(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture.IsX64;
        public static bool ForMyPlatformIfArmv7(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture.IsArmv7;
        public static bool ForMyPlatformIfArm64(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture.IsArm64;

        /// <summary>
        /// The Arm64 and x64 triples match the Target values in the provider's SDK table, so
        /// sysroot paths agree. Any other architecture throws rather than returning a default.
        /// </summary>
        public static string GetLLVMTargetFor(Architecture architecture)
        {
            switch (architecture)
            {
                case Arm64Architecture _: return "aarch64-unity-linux-gnu";
                case x64Architecture _: return "x86_64-unity-linux-gnu";
                case ARMv7Architecture _: return "arm-embedded-linux-gnueabihf";
                case x86Architecture _: return "i686-embedded-linux-gnu";
                default: throw new ArgumentException($"Architecture {architecture} not supported by EmbeddedLinux platform");
            }
        }
        /// <summary>
        /// These are directory names under the dependencies folder; the Arm64 and x64 names equal
        /// the artifact names used by the provider.
        /// </summary>
        static string GetStevedoreSdkNameFor(Architecture architecture)
        {
            switch (architecture)
            {
                case Arm64Architecture _: return "unity-linux-gnu-aarch64-sdk";
                case x64Architecture _: return "unity-linux-gnu-x86_64-sdk";
                case ARMv7Architecture _: return "arm-embed-linux-eabihf-sdk";
                case x86Architecture _: return "i686-embed-linux-sdk";
                default: throw new ArgumentException($"Architecture {architecture} not supported by EmbeddedLinux platform");
            }
        }

        /// <summary>
        /// This returns null rather than throwing when either the LLVM directory or the SDK
        /// directory is missing, so callers can choose a fallback.
        /// </summary>
        public static ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            var targetLlvm = GetLLVMTargetFor(architecture);
            // The LLVM folder is chosen by host OS only, separately from the target architecture.
            var llvmPath = $"{il2cpp_deps}/{HostPlatform.Pick("llvm-linux-x64", "llvm-mac-x64", "llvm-win-x64")}";
            var stevedoreSdkPath = $"{il2cpp_deps}/{GetStevedoreSdkNameFor(architecture)}";
            if (!new NPath(llvmPath).DirectoryExists() || !new NPath(stevedoreSdkPath).DirectoryExists())
                return null;

            var glibcVersion = EmbeddedLinuxSdkProvider.GLibCVersion;
            var clangVersion = EmbeddedLinuxSdkProvider.ClangVersion;

            return new EmbeddedLinuxToolchain(new EmbeddedLinuxSdk(architecture, stevedoreSdkPath, targetLlvm, llvmPath, glibcVersion, clangVersion, false));
        }

        public static ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, NPath il2cppDepsDirectory)
        {
            // The SDK root is two levels above the sysroot, because EmbeddedLinuxSdk rebuilds the
            // sysroot as <root>/<target>/sysroot. For example, /sdk/<target>/sysroot gives /sdk.
            var buildrootSdkPath = sysRootPath?.Parent.Parent;

            // If either explicit path is missing, only the pinned layout is tried, and a missing
            // layout becomes an exception instead of null.
            if (buildrootSdkPath == null || toolChainPath == null)
            {
                if (il2cppDepsDirectory != null)
                {
                    return PinnedToolchainFor(architecture, il2cppDepsDirectory) ??
                           throw new Exception($"Unable to find an EmbeddedLinux sdk or toolchain with given path: {il2cppDepsDirectory}");
                }
                else
                    throw new Exception($"Unable to find an EmbeddedLinux sdk or toolchain");
            }

            var glibcVersion = EmbeddedLinuxSdkProvider.GLibCVersion;
            var clangVersion = EmbeddedLinuxSdkProvider.ClangVersion;

            var target = GetLLVMTargetFor(architecture);
            return new EmbeddedLinuxToolchain(new EmbeddedLinuxSdk(architecture, buildrootSdkPath, target, toolChainPath, glibcVersion, clangVersion, false));
        }

        /// <summary>
        /// The built-in silenced warnings come before the caller's policies in the result. For
        /// example, an Armv7 configuration with one caller policy yields silent extern-initializer,
        /// silent return-type, then that policy.
        /// </summary>
        public static WarningAndPolicy[] WarningPoliciesFor(NativeProgramConfiguration config, WarningAndPolicy[] warningAndPolicies)
        {
            var warnings = new List<string> { "extern-initializer" };
            if (config.ToolChain.Architecture.IsArmv7)
            {
                warnings.Add("return-type");
            }

            return warningAndPolicies != null
                ? warnings.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent)).Concat(warningAndPolicies).ToArray()
                : warnings.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent)).ToArray();
        }

        /// <summary>
        /// The first deployable symbol file is used when any exist; otherwise the built binary
        /// itself is used as the symbol source.
        /// </summary>
        public static NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
        {
            if (builtNativeProgram.Symbols.Deployables.Count > 0)
            {
                return builtNativeProgram.Symbols.Deployables.First().Path;
            }

            return builtNativeProgram.Path;
        }
    }
}
