/*
 * Models an Embedded Linux SDK rooted at a Buildroot-style directory and the toolchain built on
 * it. EmbeddedLinuxSdk derives its compiler, archiver, tool and sysroot paths from an LLVM root,
 * an SDK root and a target triple, and packs the glibc and clang versions into one Version.
 * EmbeddedLinuxToolchain creates one dynamic linker and shares it between the shared-library and
 * executable formats. It adds NASM and YASM object producers for Intel targets.
 */
using System.Collections.Generic;
using Bee.Core;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;

namespace Bee.Toolchain.EmbeddedLinux
{
    /// <summary>
    /// Represents an EmbeddedLinux SDK
    /// </summary>
    public class EmbeddedLinuxSdk : ClangSdk
    {
        public override Platform Platform => EmbeddedLinuxPlatformBuildLogic.EmbeddedLinuxPlatform;
        public override Architecture Architecture { get; }
        public override NPath Path { get; }
        public override System.Version Version { get; }
        public override bool SupportedOnHostPlatform => true;
        /// <summary>
        /// A new empty array is returned on each access, so no sanitizer is offered.
        /// </summary>
        public override Sanitizer[] SupportedSanitizers => new Sanitizer[] { };

        public override NPath CppCompilerPath { get; }
        public override NPath StaticLinkerPath { get; }
        /// <summary>
        /// Linking goes through the clang++ driver rather than a separate linker binary.
        /// </summary>
        public override NPath DynamicLinkerPath => CppCompilerPath;

        public virtual NPath GccToolchain { get; }
        public string Target { get; }

        public override NPath SysRoot { get; }

        /// <summary>
        /// Tools are looked up beside clang++ with an "llvm-" prefix. For example, with an LLVM
        /// root of /x, GetToolPath("objcopy") gives /x/bin/llvm-objcopy.
        /// </summary>
        public override NPath GetToolPath(string toolName) =>
            CppCompilerPath.Parent.Combine("llvm-" + toolName);

        public EmbeddedLinuxSdk(Architecture architecture, NPath buildrootSdk, string target, NPath llvmPath, System.Version glibcVersion, System.Version clangVersion, bool isDownloadable) : base(isDownloadable)
        {
            // The check runs before any field is set, so an unsupported architecture never yields
            // a partly built SDK.
            if (!EmbeddedLinuxArchitectures.IsSupported(architecture))
                throw new System.Exception($"Embedded Linux architecture {architecture} is not supported.");
            Architecture = architecture;
            Path = buildrootSdk;
            Version = EmbeddedLinuxSdkVersionFrom(glibcVersion, clangVersion);
            CppCompilerPath = llvmPath.Combine("bin/clang++");
            StaticLinkerPath = llvmPath.Combine("bin/llvm-ar");
            GccToolchain = buildrootSdk;
            Target = target;
            // For example, a root of /sdk with target T gives /sdk/T/sysroot, the layout that
            // UserAvailableToolchainFor reverses by taking two parents.
            SysRoot = buildrootSdk.Combine(target).Combine("sysroot");
        }

        /// <summary>
        /// Minor and build are packed as minor*100+build, and a missing build (-1) counts as 0. For
        /// example, glibc 2.35.134 with clang 15.0.6 gives 2.3634.15.6, and glibc 2.35 gives 2.3500
        /// for the first half.
        /// </summary>
        public static System.Version EmbeddedLinuxSdkVersionFrom(System.Version glibcVersion, System.Version clangVersion) =>
            new System.Version(glibcVersion.Major, glibcVersion.Minor * 100 + (glibcVersion.Build > 0 ? glibcVersion.Build : 0), clangVersion.Major, clangVersion.Minor * 100 + (clangVersion.Build > 0 ? clangVersion.Build : 0));
    }

    /// <summary>
    /// Represents an EmbeddedLinux toolchain (a set of SDK and supporting build tools)
    /// </summary>
    public class EmbeddedLinuxToolchain : ToolChain
    {
        /// <summary>
        /// The identifier is the architecture's display name in lower case after an
        /// "embeddedlinux_" prefix.
        /// </summary>
        public override string LegacyPlatformIdentifier => "embeddedlinux_" + Architecture.DisplayName.ToLowerInvariant();

        public override CLikeCompiler CppCompiler { get; }
        public override NativeProgramFormat StaticLibraryFormat { get; }
        public override NativeProgramFormat DynamicLibraryFormat { get; }
        public override NativeProgramFormat ExecutableFormat { get; }
        public override AppPackageFormat AppPackageFormat { get; }

        public EmbeddedLinuxToolchain(EmbeddedLinuxSdk sdk) : base(sdk)
        {
            // One linker instance is passed to both the library and executable formats, which each
            // derive their own configured copy from it.
            var dynamicLinker = new EmbeddedLinuxDynamicLinker(this);

            CppCompiler = new EmbeddedLinuxCompiler(ActionName, Architecture, Platform, sdk);
            StaticLibraryFormat = new GNUStaticLibraryFormat(this);
            DynamicLibraryFormat = new EmbeddedLinuxDynamicLibraryFormat(dynamicLinker);
            ExecutableFormat = new EmbeddedLinuxExecutableFormat(dynamicLinker, sdk.Architecture);
            AppPackageFormat = new FolderWithExecutableAppPackageFormat();
        }

        protected override IEnumerable<ObjectFileProducer> ProvideObjectFileProducers()
        {
            foreach (var o in base.ProvideObjectFileProducers())
                yield return o;

            // Assembler producers are added only for Intel targets and emit ELF objects; ARM
            // targets get only the base producers.
            if (Architecture is IntelArchitecture)
            {
                yield return new NasmCompiler(ActionName, Architecture, Sdk, ObjectFormatType.ELF);
                yield return new YasmCompiler(Yasm.HostPlatformExecutable, ActionName, Architecture, Sdk, ObjectFormatType.ELF);
            }
        }
    }

    public class EmbeddedLinuxExecutableFormat : NativeProgramFormat
    {
        public override string Extension { get; } = string.Empty;

        /// <summary>
        /// Position-independent executables are produced except for 32-bit targets, so x86 and
        /// Armv7 get non-PIE executables. The C++ runtime is linked statically, and the runtime
        /// search path is $ORIGIN, the directory holding the binary.
        /// </summary>
        public EmbeddedLinuxExecutableFormat(LLVMDynamicLinker linker, Architecture arch) : base(
            linker
                .AsPositionIndependentExecutable(arch.Bits != 32)
                .WithStaticCppRuntime(true)
                .WithAllStaticLibrarySymbolsHidden(true)
                .WithPutDebugSymbolsNextToExecutable(true)
                .WithResolveSymbolsOnLoad(true)
                .WithDynamicLibraryLinkPath(new[] { "'$ORIGIN'" }))
        {
        }
    }

    public class EmbeddedLinuxDynamicLibraryFormat : NativeProgramFormat
    {
        public override string Extension { get; } = "so";

        /// <summary>
        /// Shared libraries use the same static runtime, hidden static-library symbols and $ORIGIN
        /// search path as executables, but they are never built as position-independent
        /// executables.
        /// </summary>
        public EmbeddedLinuxDynamicLibraryFormat(LLVMDynamicLinker linker) : base(
            linker
                .AsDynamicLibrary()
                .WithStaticCppRuntime(true)
                .WithAllStaticLibrarySymbolsHidden(true)
                .WithPutDebugSymbolsNextToExecutable(true)
                .WithResolveSymbolsOnLoad(true)
                .WithDynamicLibraryLinkPath(new[] { "'$ORIGIN'" }))
        {
        }
    }
}
