/*
 * Describes the MSVC 14 toolchain layout, which MsvcInstallation.From picks when the Visual Studio
 * major version is 14. Here the tools sit in cross-compiler folders named for an x64 host. It
 * overrides the base rules for supported targets, bin and lib lookup, PATH entries and WinRT
 * metadata, so callers keep using the base API unchanged.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using NiceIO;

namespace Bee.Toolchain.VisualStudio.MsvcVersions
{
    class Msvc14Installation : MsvcInstallation
    {
        /// <summary>
        /// Support depends only on the host being x64. No folder is checked and the downloadable
        /// flag is ignored, so arm64 targets are never supported here.
        /// </summary>
        public override bool IsArchitectureSupported(Architecture architecture)
        {
            return Architecture.HostArchitecture.IsX64 && (architecture.IsX64 || architecture.IsX86 || architecture.IsArmv7);
        }

        public override NPath WinRTPlatformMetadata => $"{VisualStudioDirectory}/vcpackages/platform.winmd";

        internal Msvc14Installation(Version visualStudioVersion, Version toolsetVersion, NPath visualStudioDir, bool isDownloadable) : base(visualStudioVersion, toolsetVersion, visualStudioDir, isDownloadable) {}
        /// <summary>
        /// The target bin folder comes first and the host bin folder second. On an x64 host an x64
        /// target gives the same amd64 folder twice.
        /// </summary>
        public override IEnumerable<NPath> GetPathEnvVariables(Architecture architecture)
        {
            return new List<NPath>
            {
                BinDirectoryFor(architecture), BinDirectoryFor(Architecture.HostArchitecture)
            };
        }

        /// <summary>
        /// Every mapping assumes an x64 host. Arm64 and any other target throw
        /// NotSupportedException.
        /// </summary>
        protected override NPath BinDirectoryFor(Architecture architecture)
        {
            var combine = VisualStudioDirectory.Combine("bin");
            switch (architecture)
            {
                case x86Architecture _:
                    return combine.Combine("amd64_x86");
                case x64Architecture _:
                    // We assume cross-compilation for 64-bit because we can't know if this installation is VS2015 x64 native capable.
                    return combine.Combine("amd64");
                case ARMv7Architecture _:
                    return combine.Combine("amd64_arm");
                default:
                {
                    throw new NotSupportedException("Unsupported architecture for " + HumanName);
                }
            }
        }

        /// <summary>
        /// Unlike the base class, the subset comes before the architecture: subset "store" with x64
        /// gives lib/store/amd64. The x86 name is empty, so x86 libraries sit directly in lib or
        /// lib/{subset}.
        /// </summary>
        public override IEnumerable<NPath> GetLibDirectories(Architecture architecture, string sdkSubset = null)
        {
            var toolchainArchitectureDirName = "";
            switch (architecture)
            {
                case x86Architecture _:
                    toolchainArchitectureDirName = "";
                    break;
                case x64Architecture _:
                    toolchainArchitectureDirName = "amd64";
                    break;
                case ARMv7Architecture _:
                    toolchainArchitectureDirName = "arm";
                    break;
                case Arm64Architecture _:
                    toolchainArchitectureDirName = "arm64";
                    break;
                default:
                    throw new NotSupportedException($"Unsupported target architecture {architecture}");
            }

            yield return sdkSubset != null ? new NPath($"{VisualStudioDirectory}/lib/{sdkSubset}/{toolchainArchitectureDirName}") : new NPath($"{VisualStudioDirectory}/lib/{toolchainArchitectureDirName}");
        }
    }
}
