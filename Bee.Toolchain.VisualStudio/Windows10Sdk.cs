/*
 * Describes a Windows 10 SDK, either from a downloaded artifact or from a system install, and
 * derives its include, library, tool, PATH and metadata locations from a root directory and a
 * version. The downloadable flag is set only by the artifact constructor. It switches the bin and
 * metadata lookups between a flat layout and a per-version layout, and it skips file-existence
 * checks. Windows10SdkLocator finds system installs. It collects candidate roots from the Program
 * Files (x86) variable and the 32-bit registry view, then reads version attributes from each
 * Platform.xml under each root. It yields one SDK per distinct version per root and defaults to
 * the highest version found.
 */
namespace Bee.Toolchain.VisualStudio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Bee.Core;
    using Bee.Core.Stevedore;
    using Bee.NativeProgramSupport;
    using Bee.Tools;
    using Microsoft.Win32;
    using NiceIO;

    public class Windows10Sdk : Locatable
    {
        public static Windows10SdkLocator Locator { get; } = new Windows10SdkLocator();

        public NPath Path { get; }
        public override Version Version { get; }

        /// <summary>
        /// Cached text of Version, used to name the per-version Lib and Include subfolders.
        /// </summary>
        private string VersionString { get; }

        public override bool SupportedOnHostPlatform => HostPlatform.IsWindows;

        private NPath LibDirectory { get; }
        private NPath[] IncludeDirectories { get; }

        public IEnumerable<NPath> GetIncludeDirectories() => IncludeDirectories;

        /// <summary>
        /// Throws ArgumentNullException on a null path or version; for example, root R with version
        /// 10.0.19041.0 gives libraries under R/Lib/10.0.19041.0 and headers under
        /// R/Include/10.0.19041.0/shared, um, winrt, ucrt and cppwinrt.
        /// </summary>
        public Windows10Sdk(Version version, NPath path)
        {
            Path = path ?? throw new ArgumentNullException();
            Version = version ?? throw new ArgumentNullException();
            VersionString = Version.ToString();
            IsDownloadable = false;
            LibDirectory = Path.Combine("Lib").Combine(VersionString);
            var includeDirectory = Path.Combine("Include").Combine(VersionString);
            IncludeDirectories = new[]
            {
                includeDirectory.Combine("shared"),
                includeDirectory.Combine("um"),
                includeDirectory.Combine("winrt"),
                includeDirectory.Combine("ucrt"),
                includeDirectory.Combine("cppwinrt")
            };
        }

        /// <summary>
        /// The chained constructor first sets IsDownloadable to false, and this body then overrides
        /// it; when no version is passed, the artifact's VersionString is parsed, which throws if
        /// it is not a valid Version string.
        /// </summary>
        public Windows10Sdk(StevedoreArtifact artifact, Version version = null) : this(version ?? new Version(artifact.VersionString), artifact.Path)
        {
            IsDownloadable = true;
        }

        /// <summary>
        /// Downloaded SDKs always get the flat UnionMetadata path without an existence check;
        /// system installs prefer UnionMetadata/&lt;version&gt;/Windows.winmd, fall back to the
        /// flat file, and throw if neither exists.
        /// </summary>
        public NPath WinRTWindowsMetadataPath
        {
            get
            {
                var downloadable = Path.Combine("UnionMetadata", "Windows.winmd");

                if (IsDownloadable)
                    return downloadable;

                var newLocation = Path.Combine("UnionMetadata", Version.ToString(), "Windows.winmd");
                if (newLocation.FileExists())
                    return newLocation;

                if (downloadable.FileExists())
                    return downloadable;

                throw new Exception($"Could not locate Windows.winmd file; looked at {downloadable.InQuotes()} and {newLocation.InQuotes()}");
            }
        }

        /// <summary>
        /// Only x86, x64, ARMv7 and Arm64 map to a folder name; any other architecture throws
        /// NotSupportedException.
        /// </summary>
        static string GetDirectoryNameFor(Architecture architecture)
        {
            var archName = architecture switch
                           {
                               x86Architecture _ => "x86",
                               x64Architecture _ => "x64",
                               ARMv7Architecture _ => "arm",
                               Arm64Architecture _ => "arm64",
                               _ => throw new NotSupportedException($"Architecture {architecture} is not supported by Win10SDK!")
                           };
            return archName;
        }

        /// <summary>
        /// Yields the um folder before the ucrt one; being an iterator, an unsupported architecture
        /// throws only when enumeration starts, not at the call.
        /// </summary>
        public IEnumerable<NPath> GetLibraryDirectories(Architecture architecture)
        {
            var archName = GetDirectoryNameFor(architecture);

            yield return LibDirectory.Combine("um", archName);
            yield return LibDirectory.Combine("ucrt", archName);
        }

        /// <summary>
        /// Downloaded SDKs keep tools in a flat Bin folder, while system installs use
        /// bin/&lt;version&gt;.
        /// </summary>
        protected NPath GetSDKBinDirectory()
        {
            return IsDownloadable ? Path.Combine("Bin") : Path.Combine("bin", Version.ToString());
        }

        public NPath GetSDKToolPath(string toolName)
        {
            // By default, assume that all tools are for the "current" architecture
            return GetSDKToolPath(Architecture.BestThisMachineCanRun, toolName);
        }

        /// <summary>
        /// For a system SDK of version 10.0.19041.0, asking for x64 and tool t gives
        /// R/bin/10.0.19041.0/x64/t, and a missing file throws; downloaded SDKs return the path
        /// unchecked.
        /// </summary>
        public NPath GetSDKToolPath(Architecture architecture, string toolName)
        {
            var path = GetSDKBinDirectory().Combine(GetDirectoryNameFor(architecture), toolName);

            if (IsDownloadable)
                return path;

            if (!path.FileExists())
                throw new NotSupportedException($"Can't find WindowsSDK tool {toolName} for  {architecture} in {path}");

            return path;
        }

        /// <summary>
        /// Always returns exactly one folder or throws at the call, since this is not an iterator;
        /// Arm64 is tested before the 64-bit check so it gets arm64, and any other 64-bit
        /// architecture gets x64.
        /// </summary>
        public IEnumerable<NPath> GetPathEnvVariables(Architecture architecture)
        {
            var result = new List<NPath>();

            // For historical reasons,
            // The x86 folder in the sdk/bin/<version> folder
            // should currently be used to get x86 AND arm tools
            if (architecture is x86Architecture)
            {
                result.Add(GetSDKBinDirectory().Combine("x86"));
            }
            else if (architecture is ARMv7Architecture)
            {
                result.Add(GetSDKBinDirectory().Combine("x86"));
            }
            else if (architecture is Arm64Architecture)
            {
                result.Add(GetSDKBinDirectory().Combine("arm64"));
            }
            else if(architecture.Bits == 64)
            {
                result.Add(GetSDKBinDirectory().Combine("x64"));
            }
            else
            {
                // Any remaining architecture that is not 64-bit ends up here.
                throw new NotSupportedException("'" + architecture.Name + "' architecture is not supported.");
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            // Adds the root Path to whatever the base comparison checks, so the same version found
            // under two different roots gives unequal SDKs.
            return obj is Windows10Sdk sdk && base.Equals(sdk) && Path.Equals(sdk.Path);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the base hash with the path hash; unchecked lets the multiplication wrap
                // instead of throwing on overflow.
                return (base.GetHashCode() * 397) ^ Path.GetHashCode();
            }
        }
    }

    public class Windows10SdkLocator : Locator<Windows10Sdk>
    {
        public Windows10SdkLocator() : base()
        {
        }

        /// <summary>
        /// Highest installed version, or null when no system SDK was found.
        /// </summary>
        public override Windows10Sdk UserDefault =>
            SystemInstalledSdks.OrderByDescending(sdk => sdk.Version).FirstOrDefault();

        public override Windows10Sdk DummyFromVersion(Version version)
        {
            // Builds an SDK that carries the requested version; its root is a placeholder path
            // containing that version rather than a real install.
            return new Windows10Sdk(version, $"/__unable_to_locate_Win10_sdk__{version}");
        }

        protected override IEnumerable<Windows10Sdk> ScanForSystemInstalledSdks()
        {
            // On hosts other than Windows the scan yields nothing and touches neither the
            // environment nor the registry.
            if (!HostPlatform.IsWindows)
                yield break;

            // A set, so a root reached through both the environment variable and the registry is
            // scanned once when the two paths compare equal.
            var roots = new HashSet<NPath>();

            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(programFilesX86))
            {
                var sdkPath = programFilesX86.ToNPath().Combine("Windows Kits", "10");
                if (sdkPath.DirectoryExists())
                    roots.Add(sdkPath);
            }

            // Reads the 32-bit registry view of the local machine hive.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var windows10Key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\v10.0"))
            {
                // A missing key or an empty InstallationFolder value just adds no root.
                if (windows10Key is object)
                {
                    var installPath = (string)windows10Key.GetValue("InstallationFolder");
                    if (!string.IsNullOrEmpty(installPath))
                        roots.Add(installPath.ToNPath());
                }
            }

            foreach (var root in roots)
            {
                // Tracked per root, so a version listed by several Platform.xml files under one
                // root yields one SDK, while the same version under another root yields another.
                var foundInThisSdkRoot = new HashSet<Version>();

                foreach (var platformXml in root.Combine("Platforms").FilesIfExists("Platform.xml", recurse: true))
                {
                    XDocument doc;
                    try
                    {
                        doc = XDocument.Load(platformXml.MakeAbsolute().ToString());
                    }
                    catch
                    {
                        // Files that fail to load or parse are skipped rather than aborting the
                        // scan.
                        continue;
                    }

                    // Takes attributes named version (any case) on a top-level ApplicationPlatform
                    // element; values Version.TryParse rejects, such as a single number like "10",
                    // are dropped.
                    foundInThisSdkRoot.UnionWith(
                        doc.Elements("ApplicationPlatform").SelectMany(e => e.Attributes())
                           .Where(attr => string.Equals(attr.Name.LocalName, "version", StringComparison.OrdinalIgnoreCase))
                           .Select(attr =>
                           {
                               if (!Version.TryParse(attr.Value, out var result))
                               {
                                   return (Version)null;
                               }

                               return result;
                           })
                           .Where(v => v != null)
                    );
                }

                foreach (var version in foundInThisSdkRoot)
                    yield return new Windows10Sdk(version, root);
            }
        }
    }
}
