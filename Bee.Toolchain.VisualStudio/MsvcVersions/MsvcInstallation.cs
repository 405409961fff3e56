/*
 * Models one MSVC toolset installation, found either on disk or in a downloadable Stevedore
 * artifact. It answers where the compilers, headers, libraries, WinRT metadata and C runtime
 * redistributables live for a target architecture. The From factories pick the subclass by Visual
 * Studio major version, and most path queries go through the virtual BinDirectoryFor and
 * ArchDirectoryNameFrom, so Msvc14Installation can swap in its own layout. IsDownloadable switches
 * between probing the file system and assuming a fixed package layout. Installations order by
 * Visual Studio version, then by toolset version, and each owns a shared resource that stops its
 * PDB server.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Tools;

namespace Bee.Toolchain.VisualStudio.MsvcVersions
{
    public class MsvcInstallation : Locatable
    {
        /// <summary>
        /// Major version 14 gets the Msvc14Installation layout; every other major, known or not,
        /// uses this class's Host{arch}/{target} layout.
        /// </summary>
        public static MsvcInstallation From(Version visualStudioVersion, Version toolsetVersion, NPath visualStudioDir, bool isDownloadable = false)
        {
            if (visualStudioVersion.Major != 14)
                return new MsvcInstallation(visualStudioVersion, toolsetVersion, visualStudioDir, isDownloadable);
            return new Msvc14Installation(visualStudioVersion, toolsetVersion, visualStudioDir, isDownloadable);
        }

        public static MsvcInstallation From(Version visualStudioVersion, Version toolsetVersion, StevedoreArtifact visualStudioDir)
        {
            return From(visualStudioVersion, toolsetVersion, visualStudioDir.Path, isDownloadable: true);
        }

        /// <summary>
        /// Version.Parse throws if the artifact's version string is not a dotted version.
        /// </summary>
        public static MsvcInstallation From(Version visualStudioVersion, StevedoreArtifact visualStudioDir)
        {
            // certain -CP package might have minor version that is different from displayed installer minor version and toolset minor version
            // so use msvc.ver for CL.EXE version read for empty additional install context
            return From(visualStudioVersion, Version.Parse(visualStudioDir.VersionString), visualStudioDir.Path, isDownloadable: true);
        }

        public NPath VisualStudioDirectory { get; }
        public override Version Version { get; }
        public override bool SupportedOnHostPlatform => HostPlatform.IsWindows;
        public Version ToolsetVersion { get; }
        public string HumanName => HumanNameFromVersion(Version);
        public string HumanDescription => HumanDescriptionFromVersion(Version);

        /// <summary>
        /// The base layout keeps the metadata under the x86 store references folder;
        /// Msvc14Installation and Dummy override this.
        /// </summary>
        public virtual NPath WinRTPlatformMetadata => $"{VisualStudioDirectory}/lib/x86/store/references/platform.winmd";

        /// <summary>
        /// When downloadable, toolsets below this version are treated as lacking arm64-hosted
        /// tools, which forces BinDirectoryFor onto an x86 or x64 host folder.
        /// </summary>
        protected static Version MinToolsetVersionWithArm64NativeTools => new Version(14, 39, 33519);

        
        /// <summary>
        /// Downloadable packages are assumed to carry all four targets without touching the disk. A
        /// local install supports a target only if the bin folder BinDirectoryFor picks, including
        /// its fallback, exists. An unknown architecture throws from ArchDirectoryNameFrom instead
        /// of returning false.
        /// </summary>
        public virtual bool IsArchitectureSupported(Architecture architecture)
        {
            if (IsDownloadable)
            {
                return architecture.IsX64 || architecture.IsX86 || architecture.IsArmv7 || architecture.IsArm64;
            }

            return BinDirectoryFor(architecture).DirectoryExists();
        }

        protected MsvcInstallation(Version visualStudioVersion, Version toolsetVersion, NPath visualStudioDir, bool isDownloadable)
        {
            VisualStudioDirectory = visualStudioDir;
            Version = visualStudioVersion;
            ToolsetVersion = toolsetVersion;
            IsDownloadable = isDownloadable;
            // VisualStudioDirectory and ToolsetVersion must be assigned before this line, because
            // the resource's constructor reads both to name its endpoint.
            MsPdbSrv = new MsPdbSrvSharedResource(this);
            
        }
        /// <summary>
        /// Only Visual Studio 16.9 and later report AddressSanitizer, and each call builds a new
        /// array.
        /// </summary>
        public Sanitizer[] SupportedSanitizers => Version >= new Version(16,9) ? new Sanitizer[] { Sanitizer.Address} : Array.Empty<Sanitizer>();

        public static MsvcInstallationLocator Locator { get; } = new MsvcInstallationLocator();

        public NPath[] GetIncludeDirectories()
        {
            return new[] { VisualStudioDirectory.Combine("include") };
        }

        /// <summary>
        /// Joins the tool name onto the host-adjusted bin folder; for an arm64 target on an x64
        /// host this is bin/Hostx64/arm64/{toolName}.
        /// </summary>
        public NPath GetVSToolPath(Architecture architecture, string toolName)
        {
            return $"{BinDirectoryFor(architecture)}/{toolName}";
        }

        /// <summary>
        /// Only the host-targeting bin folder goes on PATH here, whatever the target;
        /// Msvc14Installation adds the target folder as well.
        /// </summary>
        public virtual IEnumerable<NPath> GetPathEnvVariables(Architecture architecture)
        {
            yield return BinDirectoryFor(Architecture.HostArchitecture);
        }

        // libSubset Examples: um, atlmfc, store...
        public virtual IEnumerable<NPath> GetLibDirectories(Architecture architecture, string sdkSubset = null)
        {
            // x64 with subset "atlmfc" gives lib/x64/atlmfc, and a null subset gives lib/x64.
            // Because this is an iterator, an unsupported architecture throws when the result is
            // enumerated, not at the call.
            var toolchainArchitectureDirName = $"{ArchDirectoryNameFrom(architecture)}";
            yield return sdkSubset != null ? new NPath($"{VisualStudioDirectory}/lib/{toolchainArchitectureDirName}/{sdkSubset}") : new NPath($"{VisualStudioDirectory}/lib/{toolchainArchitectureDirName}");
        }

        protected virtual NPath BinDirectoryFor(Architecture architecture)
        {
            // It is expected that MSVC is installed such that both architectural combinations are there by default.
            // There has been instances whereby users have uninstalled the x64-x64 combination, and builds stop working.
            //  Additionally sometimes in continuous integration the folder are cleaned up and not available.
            // In those cases simply redirect to x64-x86, which will always work as it's the tools bootstrapping format.
            var path = $"{VisualStudioDirectory}/bin/Host{{0}}/{ArchDirectoryNameFrom(architecture)}";
            // The doubled braces survive interpolation as a {0} placeholder, which Format fills
            // with the host folder name. For example, with an arm64 host and a downloadable
            // toolset at 14.38, below 14.39.33519, Hostarm64/arm64 becomes Hostx64/arm64. A local
            // install falls back only when the Hostarm64 folder is missing. An x86 host falls back
            // to Hostx86, and any other host to Hostx64.
            var hostArchAdjustedPath = string.Format(path, ArchDirectoryNameFrom(Architecture.HostArchitecture));

            // In the new distribuion scenario we have to take care that arm64 hosted compiler is not installed if toolset is older.
            if (IsDownloadable && ToolsetVersion < MinToolsetVersionWithArm64NativeTools
                || !IsDownloadable && !Directory.Exists(hostArchAdjustedPath))
                hostArchAdjustedPath = string.Format(path, ArchDirectoryNameFrom(Architecture.HostArchitecture.IsX86 ? Architecture.x86 : Architecture.x64));

            return hostArchAdjustedPath;
        }

        /// <summary>
        /// Maps the Visual Studio major version to its release label; an unlisted major, such as
        /// 13, yields "[UNKNOWN]" instead of throwing.
        /// </summary>
        private static string HumanNameSuffixFromVersion(Version msvcVersion) => 
            msvcVersion.Major switch
            {
                10 => "2010",
                11 => "2012",
                12 => "2013",
                14 => "2015",
                15 => "2017",
                16 => "2019",
                17 => "2022",
                18 => "2026",
                _ => "[UNKNOWN]"
            };

        public static string HumanDescriptionFromVersion(Version msvcVersion)
        {
            return "Visual Studio " + HumanNameSuffixFromVersion(msvcVersion);
        }



        public static string HumanNameFromVersion(Version msvcVersion)
        {
            return $"VS" + HumanNameSuffixFromVersion(msvcVersion);
        }

        /// <summary>
        /// The base-class bin, lib and host folder names all come from here, so an unknown
        /// architecture surfaces as NotSupportedException.
        /// </summary>
        protected static string ArchDirectoryNameFrom(Architecture architecture)
        {
            switch (architecture)
            {
                case x86Architecture _:
                    return "x86";
                case x64Architecture _:
                    return "x64";
                case ARMv7Architecture _:
                    return "arm";
                case Arm64Architecture _:
                    return "arm64";
                default:
                    throw new NotSupportedException($"Unsupported architecture {architecture}");
            }
        }


        /// <summary>
        /// Returns VCToolsVersion-style string for current ToolsetVersion.
        /// </summary>
        public string GetToolsetVersionString() => GetToolsetVersionString(ToolsetVersion);

        /// <summary>
        /// Integer-divides the minor version by ten, so toolset 14.29 gives "142" and 14.38 gives
        /// "143".
        /// </summary>
        private static string GetToolsetVersionString(Version toolsetVersion) => $"{toolsetVersion.Major}{toolsetVersion.Minor / 10}";

        /// <summary>
        /// Directory containing CRT runtime files for provided architecture and codegen.
        /// </summary>
        /// <param name="architecture">Runtime host architecture.</param>
        /// <param name="codegen">Feed Codegen.Release for retail C runtime, Codegen.Debug for debug runtime.</param>
        /// <returns>Path to directory with CRT runtime binaries.</returns>
        public NPath CrtRedistDir(Architecture architecture, CodeGen codegen) => CrtRedistDir(architecture, codegen, null);

        /// <summary>
        /// Downloadable packages resolve one folder directly from ToolsetVersion and ignore
        /// libSubset. Local installs scan the sibling redist versions instead.
        /// </summary>
        public NPath CrtRedistDir(Architecture architecture, CodeGen codegen, string libSubset)
        {
            if (Version.Major == 14)
            {
                throw new NotImplementedException();
            }

            if (IsDownloadable)
                return FindConcreteRedistDir(architecture, codegen, ToolsetVersion, VisualStudioDirectory.Combine("Redist"), null);

            // Three levels above the toolset directory is taken to hold Redist/MSVC, with one
            // subfolder per redist version.
            var redistRoot = VisualStudioDirectory.Parent.Parent.Parent.Combine("Redist/MSVC");
            NPath bestVersionOfRedist = null;
            Version bestVersion = null;
            foreach (var redistDir in redistRoot.Directories())
            {
                // Folders whose names don't parse as versions, or whose major differs from the
                // toolset's, are skipped.
                if (Version.TryParse(redistDir.FileName, out var redistVersion) && redistVersion.Major == ToolsetVersion.Major)
                {
                    var concreteRedistDir = FindConcreteRedistDir(architecture, codegen, redistVersion, redistDir, libSubset);
                    // A candidate counts only if its C++ runtime DLL is present: major 14 looks
                    // for msvcp140.dll, or msvcp140d.dll for Debug.
                    var shouldContainThis = codegen != CodeGen.Debug ? $"msvcp{redistVersion.Major}0.dll" : $"msvcp{redistVersion.Major}0d.dll";
                    if (concreteRedistDir.FileExists(shouldContainThis))
                    {
                        // Keeps the highest qualifying version, so with 14.36 and 14.38 both valid
                        // the 14.38 folder wins.
                        if (bestVersionOfRedist == null || bestVersion < redistVersion)
                        {
                            bestVersionOfRedist = concreteRedistDir;
                            bestVersion = redistVersion;
                        }
                    }
                }
            }

            // Null when no subfolder qualified.
            return bestVersionOfRedist;
        }

        /// <summary>
        /// Builds basePath[/libSubset][/debug_nonredist]/{DisplayName}/Microsoft.VC{nn}.[Debug]CRT
        /// without checking that it exists. The number is the major plus minor/10, except that
        /// minors 40 to 49 are pinned to VC143, so 14.42 gives Microsoft.VC143.CRT instead of
        /// VC144.
        /// </summary>
        private static NPath FindConcreteRedistDir(Architecture architecture, CodeGen codegen, Version redistVersion, NPath basePath, string libSubset)
        {
            var path = basePath;
            if (!string.IsNullOrEmpty(libSubset))
            {
                path = path.Combine(libSubset);
            }

            if (codegen == CodeGen.Debug)
            {
                path = path.Combine("debug_nonredist");
            }

            // from 14.40.33807 version number is not reliable, so fallback to well known version from MsvcLocator
            var crtDllVersion = (redistVersion.Minor >= 40 && redistVersion.Minor < 50) ? "VC143" : $"VC{redistVersion.Major}{redistVersion.Minor / 10}";
            path = path.Combine(architecture.DisplayName,
                $"Microsoft.{crtDllVersion}.{(codegen == CodeGen.Debug ? "Debug" : "")}CRT");
            return path;
        }

        /// <summary>
        /// Local installs return every DLL in the redist folder. Downloadable ones return a fixed
        /// list of names without checking that the files exist.
        /// </summary>
        public IEnumerable<DynamicLibrary> GetCrtRedistBinaries(Architecture architecture, CodeGen codeGen, string libSubset)
        {
            var redistDir = CrtRedistDir(architecture, codeGen, libSubset);

            // Big assumption here: anything that is downloadable is only the new vsNext redist packaging.
            if (!IsDownloadable)
            {
                return redistDir.Files("*.dll").Select(dll => new DynamicLibrary(dll));
            }

            // update required to make sure the version is correct
            if (ToolsetVersion > new Version(14, 42, 34433))
            {
                throw new NotImplementedException("This version of Visual Studio has unknown CRT redist file list. Please update it before bumping the version number.");
            }

            // Where the d goes differs per entry: msvcp140_1d.dll, but msvcp140d_atomic_wait.dll.
            var debugSuffix = codeGen == CodeGen.Debug ? "d" : string.Empty;

            var list = new List<DynamicLibrary>
            {
                new DynamicLibrary($"{redistDir}/concrt140{debugSuffix}.dll"),
                new DynamicLibrary($"{redistDir}/msvcp140{debugSuffix}.dll"),
                new DynamicLibrary($"{redistDir}/msvcp140_1{debugSuffix}.dll"),
                new DynamicLibrary($"{redistDir}/msvcp140_2{debugSuffix}.dll"),
                new DynamicLibrary($"{redistDir}/msvcp140{debugSuffix}_atomic_wait.dll"),
                new DynamicLibrary($"{redistDir}/msvcp140{debugSuffix}_codecvt_ids.dll"),
                new DynamicLibrary($"{redistDir}/vccorlib140{debugSuffix}.dll"),
                new DynamicLibrary($"{redistDir}/vcruntime140{debugSuffix}.dll")
            };
            // Every target that is not 32-bit adds vcruntime140_1. An x86 Debug build on 14.38
            // therefore gets the eight base files plus the threads DLL, nine in all.
            if (architecture.Bits != 32)
            {
                list.Add(new DynamicLibrary($"{redistDir}/vcruntime140_1{debugSuffix}.dll"));
            }

            // vcruntime140_threads was added in toolchain version 14.38
            if (ToolsetVersion >= new Version(14, 38) && architecture is not ARMv7Architecture)
            {
                list.Add(new DynamicLibrary($"{redistDir}/vcruntime140_threads{debugSuffix}.dll"));
            }

            return list;
        }

        /// <summary>
        /// The same instance compares equal. Anything that is not an MsvcInstallation, null
        /// included, returns 1, so this one sorts after it. Otherwise the Visual Studio version
        /// decides and the toolset version breaks ties.
        /// </summary>
        public override int CompareTo(Locatable other)
        {
            if (ReferenceEquals(this, other))
                return 0;

            if (!(other is MsvcInstallation b))
                return 1;

            var versionCompare = Version.CompareTo(b.Version);
            if (versionCompare == 0)
                versionCompare = ToolsetVersion.CompareTo(b.ToolsetVersion);

            return versionCompare;
        }

        /// <summary>
        /// Singleton shared resource whose command kills any running vctip.exe. The stderr redirect
        /// and the cmd-escaped ^&amp; EXIT 0 make the command succeed even when no such process
        /// exists.
        /// </summary>
        public class VCTip : SharedResource
        {
            public static VCTip Instance { get; } = new VCTip();
            protected override void ExecuteAddSharedResource()
            {
                Backend.Current.AddSharedResource(
                    ResourceName,
                    null,
                    "(taskkill /f /im vctip.exe 2> nul) ^& EXIT 0"
                );
            }

            protected override string ResourceName { get; } = "Visual Studio Telemetry (VCTIP.EXE)";
        }

        /// <summary>
        /// Shared resource that stops this installation's mspdbsrv server on the endpoint it
        /// computes.
        /// </summary>
        public class MsPdbSrvSharedResource : SharedResource
        {
            private readonly MsvcInstallation _install;

            public MsPdbSrvSharedResource(MsvcInstallation install)
            {
                _install = install;
                // Hashing the install directory together with the current directory gives each
                // installation and working-directory pair its own endpoint name.
                MsPdbSrvEndpointName = KnuthHash.HashString(_install.VisualStudioDirectory.ToString() + NPath.CurrentDirectory);
                // The resource name shows the toolset major.minor plus the first two characters of
                // the endpoint hash.
                ResourceName = $"MsPDBSrv ({_install.ToolsetVersion.Major}.{_install.ToolsetVersion.Minor}) {MsPdbSrvEndpointName.Substring(0, 2)}";
            }

            public string MsPdbSrvEndpointName { get; }
            protected override string ResourceName { get; }

            protected override void ExecuteAddSharedResource()
            {
                // Uses the mspdbsrv.exe from the bin folder of the best architecture this machine
                // can run, and addresses the server by the hashed endpoint.
                NPath mspdbsrv = _install.GetVSToolPath(Architecture.BestThisMachineCanRun, "mspdbsrv.exe");
                Backend.Current.AddSharedResource(
                    ResourceName, null,
                    // we add " ^& EXIT 0" to ensure the command exits with code 0 even if the server wasn't running
                    $"({mspdbsrv.InQuotesResolved(SlashMode.Native)} -endpoint {MsPdbSrvEndpointName} -stop) ^& EXIT 0"
                );
            }
        }

        /// <summary>
        /// Besides base equality, the directory and the toolset version must both match.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MsvcInstallation other && base.Equals(other) &&
                   VisualStudioDirectory == other.VisualStudioDirectory && ToolsetVersion == other.ToolsetVersion;
        }

        /// <summary>
        /// Mixes the same two fields into the base hash by multiplying by 397 and XOR-ing;
        /// unchecked lets the multiplication wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ VisualStudioDirectory.GetHashCode();
                hashCode = (hashCode * 397) ^ ToolsetVersion.GetHashCode();
                return hashCode;
            }
        }

        public MsPdbSrvSharedResource MsPdbSrv { get; }

        /// <summary>
        /// Empty installation at a given path with toolset 0.0: it reports no lib or PATH folders,
        /// no WinRT metadata and no supported architectures.
        /// </summary>
        public class Dummy : MsvcInstallation
        {
            internal Dummy(Version visualStudioVersion, NPath dummyPath) : base(visualStudioVersion, new Version(), dummyPath, false) {}
            public override IEnumerable<NPath> GetLibDirectories(Architecture architecture, string sdkSubset = null)
            {
                return Array.Empty<NPath>();
            }
            public override IEnumerable<NPath> GetPathEnvVariables(Architecture architecture)
            {
                return Array.Empty<NPath>();
            }
            public override NPath WinRTPlatformMetadata => null;

            public override bool IsArchitectureSupported(Architecture architecture) => false;
        }
    }
}
