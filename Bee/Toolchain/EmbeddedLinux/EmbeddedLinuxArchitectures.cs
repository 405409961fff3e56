/*
 * Describes where the Embedded Linux build gets its SDKs and LLVM toolchain, and which target
 * architectures it accepts. EmbeddedLinuxSdkProvider builds one EmbeddedLinuxSdk per entry in its
 * SDK table. For each one it prefers a directory named by an environment variable and otherwise
 * uses a Stevedore artifact listed in a manifest embedded in this assembly.
 * EmbeddedLinuxSdkLocator builds a not-downloadable SDK object for a requested version.
 * FluentLLVMSdk turns a glibc/clang version pair into that combined SDK version and asks a locator
 * for the matching SDK, wrapped in an EmbeddedLinuxToolchain.
 */
using System.Collections.Generic;
using Bee.Core;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Toolchain.LLVM;
using Bee.Toolchain.GNU;
using System.Reflection;
using Bee.Core.Stevedore;
using System;
using System.Linq;
using Bee.Tools;

namespace Bee.Toolchain.EmbeddedLinux
{
    public static class EmbeddedLinuxArchitectures
    {
        /// <summary>
        /// EmbeddedLinuxSdk's constructor checks this list through IsSupported and throws for any
        /// architecture not in it. Adding an entry also needs matching cases in the locator's type
        /// checks and in the target-name switches.
        /// </summary>
        public static readonly List<Architecture> Supported = new List<Architecture>
        {
            Architecture.Arm64,
            Architecture.Armv7,
            Architecture.x64,
            Architecture.x86,
        };

		public static readonly List<Architecture> Variants = new List<Architecture>
        {
            Architecture.Arm64,
            Architecture.x64,
        };

        public static bool IsSupported(Architecture architecture)
        {
            // Membership is decided by IndexOf, so the Equals behaviour of Architecture determines
            // whether a different instance of the same architecture counts as supported.
            return Supported.IndexOf(architecture) != -1;
        }
    }

    public class EmbeddedLinuxSdkLocator : SdkLocator<EmbeddedLinuxSdk>
    {
        protected override Platform Platform => EmbeddedLinuxPlatformBuildLogic.EmbeddedLinuxPlatform;
        protected override Architecture Architecture { get; }

        /// <summary>
        /// This accepts only the four concrete architecture types and throws for anything else,
        /// before any SDK lookup can happen.
        /// </summary>
        public EmbeddedLinuxSdkLocator(Architecture arch) : base(null)
        {
            if (!(arch is Arm64Architecture) &&
                !(arch is ARMv7Architecture) &&
                !(arch is x64Architecture) &&
                !(arch is x86Architecture))
                throw new Exception($"Unsupported arch {arch}");

            Architecture = arch;
        }

        /// <summary>
        /// The same version is passed as both the glibc and the clang version, so the combined
        /// Version repeats it. For example, 2.35.134 becomes 2.3634.2.3634. None of the paths are
        /// resolved, and isDownloadable is false.
        /// </summary>
        public override EmbeddedLinuxSdk DummyFromVersion(System.Version version) => new EmbeddedLinuxSdk(Architecture, $"/__unable_to_locate_{Platform.Name.ToLowerInvariant()}_sdk__{version}", "__dummy-target__", "__unable_to_locate_llvm_sdk__", version, version, false);
        public override EmbeddedLinuxSdk UserDefault => null;
    }

    public sealed class EmbeddedLinuxSdkProvider : SdkProvider<EmbeddedLinuxSdk>
    {
        /// <summary>
        /// This is combined with GLibCVersion by EmbeddedLinuxSdkVersionFrom. For 2.35.134 and
        /// 15.0.6 the result is 2.3634.15.6.
        /// </summary>
        public static System.Version ClangVersion { get; } = new System.Version(15, 0, 6);
        public static System.Version GLibCVersion { get; } = new System.Version(2, 35, 134);

        /// <summary>
        /// First use of this class's static fields runs the Artifacts static constructor, so the
        /// embedded manifest is read at that point.
        /// </summary>
        static readonly StevedoreArtifact ClangArtifact = Artifacts.Toolchain();
        /// <summary>
        /// Only Arm64 and x64 have entries, so Provide yields SDKs for no other architecture.
        /// Target is also the subdirectory looked up under BEE_EMBEDDEDLINUX_SDKROOT and the
        /// directory that EmbeddedLinuxSdk puts in front of "sysroot".
        /// </summary>
        private static readonly SDK[] SDKArtifacts =
        {
            new SDK
            {
                Architecture = Architecture.Arm64,
                Target = "aarch64-unity-linux-gnu",
                Artifact = Artifacts.Sdk(Architecture.Arm64)
            },
            new SDK
            {
                Architecture = Architecture.x64,
                Target = "x86_64-unity-linux-gnu",
                Artifact = Artifacts.Sdk(Architecture.x64)
            },
        };

        /// <summary>
        /// An override root is accepted only if it contains a "bin" directory, because
        /// EmbeddedLinuxSdk derives clang++ and llvm-ar from &lt;root&gt;/bin.
        /// </summary>
        NPath ProvideLLVMPath()
        {
            // First check if BEE_EMBEDDEDLINUX_LLVM env var is set. If so, use the specified SDK if it exists.
            var llvmEnvRootPath = Environment.GetEnvironmentVariable("BEE_EMBEDDEDLINUX_LLVM");
            NPath llvmPath = null;

            if (llvmEnvRootPath != null)
            {
                var llvmEnvPath = new NPath(llvmEnvRootPath);
                if (llvmEnvPath.DirectoryExists("bin"))
                {
                    llvmPath = llvmEnvPath;

                }
                else
                {
                    Console.WriteLine($"Warning: BEE_EMBEDDEDLINUX_LLVM is set, but llvm is not found in {llvmEnvPath}. Stevedore artifact would be used if required.");
                }
            }

            // Use stevedore llvm artifact if BEE_EMBEDDEDLINUX_LLVM is not set, or if it was invalid.
            if (llvmPath == null)
                llvmPath = ClangArtifact.Path;

            return llvmPath;
        }

        /// <summary>
        /// Each SDK is built lazily as the caller iterates. Every one is marked downloadable and
        /// uses the fixed GLibCVersion and ClangVersion, whether its path came from the environment
        /// or from an artifact.
        /// </summary>
        public override IEnumerable<EmbeddedLinuxSdk> Provide()
        {
            // First check if BEE_EMBEDDEDLINUX_SDKROOT env var is set. If so, use the specified SDK if it exists.
            var sdkEnvRootPath = Environment.GetEnvironmentVariable("BEE_EMBEDDEDLINUX_SDKROOT");
            // The LLVM path is resolved once and shared by every SDK yielded below.
            var llvmPath = ProvideLLVMPath();

            foreach (var sdkInformation in SDKArtifacts)
            {
                NPath sdkPath = null;
                if (sdkEnvRootPath != null)
                {
                    var sdkEnvPath = new NPath(sdkEnvRootPath).Combine(sdkInformation.Target); // For Buildroot SDKs, they are placed under <sdk_root>/<target>/sysroot
                    // Only the directory's existence is checked, not its contents. A fallback for
                    // one architecture does not affect the others.
                    if (sdkEnvPath.DirectoryExists())
                    {
                        sdkPath = sdkEnvPath;
                    }
                    else
                    {
                        Console.WriteLine($"Warning: BEE_EMBEDDEDLINUX_SDKROOT is set, but SDK for {sdkInformation.Architecture.DisplayName} is not found in {sdkEnvPath}. Stevedore artifact would be used if required.");
                    }
                }

                // Use stevedore artifact if BEE_EMBEDDEDLINUX_SDKROOT is not set, or if path was invalid in case of specified SDK.
                if (sdkPath == null)
                    sdkPath = sdkInformation.Artifact.Path;

                if (sdkPath != null)
                    yield return new EmbeddedLinuxSdk(sdkInformation.Architecture, sdkPath, sdkInformation.Target, llvmPath, GLibCVersion, ClangVersion, true);
            }
        }

        static class Artifacts
        {
            static readonly Dictionary<string, StevedoreArtifact> k_Artifacts;

            static Artifacts()
            {
                k_Artifacts = new Dictionary<string, StevedoreArtifact>();
                // Single throws unless exactly one embedded resource name ends with
                // "manifest.stevedore".
                var manifestName = typeof(Artifacts).Assembly.GetManifestResourceNames().Single(s => s.EndsWith("manifest.stevedore"));
                var manifestText = ResourceHelper.ReadTextFromResource(typeof(Artifacts).Assembly, manifestName);
                var artifacts = StevedoreArtifact.FromManifestText(manifestText);
                foreach (var artifact in artifacts)
                {
                    // Artifacts are keyed by name, so if the manifest lists a name twice the later
                    // entry wins.
                    k_Artifacts[artifact.ArtifactName.Value] = artifact;
                }
            }

            static string ToolchainArtifactName()
            {
                // The LLVM artifact name is chosen by the host OS and CPU, not by the target
                // architecture.
                return HostPlatform.Pick("llvm-linux-x64", "llvm-mac-x64", "llvm-mac-arm64", "llvm-win-x64", "llvm-win-arm64");
            }

            static string SdkArtifactName(Architecture architecture)
            {
                switch (architecture)
                {
                    case x64Architecture _: return "unity-linux-gnu-x86_64-sdk";
                    case Arm64Architecture _: return "unity-linux-gnu-aarch64-sdk";
                }

                // A null result means no artifact name is defined for this architecture.
                return null;
            }

            internal static StevedoreArtifact Toolchain()
            {
                // This returns null when the manifest has no entry for the host's LLVM artifact
                // name.
                return k_Artifacts.GetValueOrDefault(ToolchainArtifactName());
            }

            internal static StevedoreArtifact Sdk(Architecture architecture)
            {
                return k_Artifacts.GetValueOrDefault(SdkArtifactName(architecture));
            }
        }

        struct SDK
        {
            internal Architecture Architecture;
            internal string Target;
            internal StevedoreArtifact Artifact;
        }
    }

    public sealed class FluentGLibCSdk
    {
        public System.Version GLibCVersion { get; }

        public FluentGLibCSdk(System.Version gLibCVersion)
        {
            GLibCVersion = gLibCVersion;
        }
    }

    public sealed class FluentLLVMSdk
    {
        System.Version SdkVersion { get; }

        /// <summary>
        /// The two versions are folded into the single SDK version that the Arm64 and x64 methods
        /// request from the locator.
        /// </summary>
        public FluentLLVMSdk(System.Version gLibCVersion, System.Version clangVersion)
        {
            SdkVersion = EmbeddedLinuxSdk.EmbeddedLinuxSdkVersionFrom(gLibCVersion, clangVersion);
        }

        /// <summary>
        /// Each call creates a fresh locator and toolchain; nothing is cached between calls.
        /// </summary>
        public EmbeddedLinuxToolchain Arm64() =>
            new EmbeddedLinuxToolchain(
                new EmbeddedLinuxSdkLocator(new Arm64Architecture()).FindSdkInDownloadsOrSystem(SdkVersion));

        public EmbeddedLinuxToolchain x64() =>
            new EmbeddedLinuxToolchain(
                new EmbeddedLinuxSdkLocator(new x64Architecture()).FindSdkInDownloadsOrSystem(SdkVersion));
    }
}
