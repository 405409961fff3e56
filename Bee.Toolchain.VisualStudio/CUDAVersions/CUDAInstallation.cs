/*
 * Describes one CUDA toolkit folder and the locator that finds such folders on the host.
 * CUDAInstallation keeps the toolkit version and root folder, builds the include, lib, bin and
 * tool paths under that root, and gives each major version a display name. CUDAInstallationLocator
 * reads the CUDA_PATH environment variable and takes the version from version.json or version.txt
 * in that folder. Each unique path it finds becomes one installation, and UserDefault picks the
 * one with the highest version. Dummy installations are built from a version and a path that the
 * base locator derives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core.Stevedore;
using Bee.Tools;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using J = JetBrains.Annotations;

namespace Bee.Toolchain.VisualStudio.CUDAVersions;

public class CUDAInstallation : Locatable
{
    public override bool SupportedOnHostPlatform => HostPlatform.IsWindows;
    public override Version Version { get; }
    public NPath CUDAToolkitDirectory { get; }
    public string HumanName => HumanNameFromVersion(Version);

    protected CUDAInstallation(Version CUDAVersion, NPath cudaTookitDir, bool isDownloadable)
    {
        CUDAToolkitDirectory = cudaTookitDir;
        Version = CUDAVersion;
        IsDownloadable = isDownloadable;
    }

    public static CUDAInstallation From(Version cudaVersion, NPath cudaTookitDir, bool isDownloadable = false) => new(cudaVersion, cudaTookitDir, isDownloadable);

    /// <summary>
    /// Installations backed by an artifact are marked downloadable, so the architecture check below
    /// does not need their files on disk.
    /// </summary>
    public static CUDAInstallation From(Version cudaVersion, StevedoreArtifact cudaTookitDir) => From(cudaVersion, cudaTookitDir.Path, isDownloadable: true);

    public NPath[] GetIncludeDirectories()
    {
        return new[] { CUDAToolkitDirectory.Combine("include") };
    }

    public virtual IEnumerable<NPath> GetLibDirectories(Architecture architecture, string sdkSubset = null)
    {
        // With toolkit C:/cuda, x64 and subset "foo", this yields C:/cuda/lib/x64/foo; without a
        // subset it yields C:/cuda/lib/x64.
        var result = $"{CUDAToolkitDirectory}/lib/{ArchDirectoryNameFrom(architecture)}";
        yield return sdkSubset != null ? result + "/" + sdkSubset : result;
    }

    public virtual bool IsArchitectureSupported(Architecture architecture)
    {
        // A downloadable toolkit may not be unpacked yet, so it accepts these four architecture
        // families without touching the disk. A local toolkit instead requires its bin folder to
        // exist.
        if (IsDownloadable)
            return architecture.IsX64 || architecture.IsX86 || architecture.IsArmv7 || architecture.IsArm64;
        
        return BinDirectoryFor(architecture).DirectoryExists();
    }

    [J.NotNull]
    protected virtual NPath BinDirectoryFor(Architecture architecture)
    {
        // Returns the same folder for every architecture.
        return $"{CUDAToolkitDirectory}/bin/";
    }

    public NPath GetCUDAToolPath(Architecture architecture, string toolName)
    {
        // Tools are looked up in bin whatever the architecture, for example
        // <toolkit>/bin/nvcc.exe.
        return $"{CUDAToolkitDirectory.Combine("bin")}/{toolName}";
    }

    protected static string ArchDirectoryNameFrom(Architecture architecture) => architecture switch
    {
        x86Architecture => "x86",
        x64Architecture => "x64",
        ARMv7Architecture => "arm",
        Arm64Architecture => "arm64",
        _ => throw new NotSupportedException($"Unsupported target architecture {architecture}"),
    };

    public class Dummy : CUDAInstallation
    {
        internal Dummy(Version CUDAVersion, NPath dummyPath) : base(CUDAVersion, dummyPath, false)
        {
        }
    }
    
    public static string HumanNameFromVersion(Version cudaVersion) => $"CUDA{HumanNameSuffixFromVersion(cudaVersion)}";
    
    static string HumanNameSuffixFromVersion(Version cudaVersion)
    {
        // Only the major number counts: 12.4 gives "CUDA12", and any major outside 9 to 12 gives
        // "CUDA[UNKNOWN]".
        return cudaVersion.Major switch
        {
            9 => "9",
            10 => "10",
            11 => "11",
            12 => "12",
            _ => "[UNKNOWN]"
        };
    }
    
    public static CUDAInstallationLocator Locator { get; } = new();
}

public class CUDAInstallationLocator : Locator<CUDAInstallation>
{
    public CUDAInstallationLocator() : base(null)
    {
    }

    public override CUDAInstallation DummyFromVersion(Version version)
    {
        return new CUDAInstallation.Dummy(version, DummyPathFromVersion(version));
    }

    /// <summary>
    /// The highest version wins. The result is null when nothing is found, including on hosts that
    /// are not Windows.
    /// </summary>
    public override CUDAInstallation UserDefault => SystemInstalledSdks.OrderByDescending(cuda => cuda.Version).FirstOrDefault();

    protected override IEnumerable<CUDAInstallation> ScanForSystemInstalledSdks() => ScanForSystemInstalledSdks(false);

    public IEnumerable<CUDAInstallation> ScanForSystemInstalledSdks(bool includeInstallationsWithoutCppSupport)
    {
        // This is a lazy iterator, so the host check and the scan run only when the sequence is
        // enumerated.
        if (!HostPlatform.IsWindows)
            yield break;

        foreach (var kvp in GetAllInstalledVersions())
        {
            yield return CUDAInstallation.From(kvp.Value, kvp.Key);
        }
    }

    static NPath CUDAWherePath
    {
        get
        {
            var cudaPath = Environment.GetEnvironmentVariable("CUDA_PATH");
            // An unset variable and an empty one both count as no toolkit.
            if (string.IsNullOrEmpty(cudaPath))
                return null;

            return cudaPath.ToNPath();
        }
    }
    
    static IEnumerable<(NPath cudaPath, Version cudaVersion)> GetAllInstalledVersionsEnvVariables()
    {
        NPath cudaPath = CUDAWherePath;
        if (cudaPath == null)
            return Array.Empty<(NPath, Version)>();
        
        var versionJsonPath = cudaPath.Combine("version.json").ToString();
        var major = 0;
        var minor = 0;
        var build = 0;
        // version.json takes priority over version.txt. Only the major and minor parts of
        // cuda.version are kept, so "12.0.1" becomes 12.0.0. A missing property or a part that is
        // not numeric throws.
        if (System.IO.File.Exists(versionJsonPath))
        {
            var jsonString = System.IO.File.ReadAllText(versionJsonPath);
            var json = System.Text.Json.JsonDocument.Parse(jsonString);
            var cuda = json.RootElement.GetProperty("cuda");
            var version = cuda.GetProperty("version").GetString().Split('.');
            major = int.Parse(version[0]);
            minor = int.Parse(version[1]);
            return new List<(NPath, Version)> { (cudaPath, new Version(major, minor, build)) };
        }
        
        if (System.IO.File.Exists(cudaPath.Combine("version.txt").ToString()))
        {
            // The text is split on single spaces and the third token is taken as the version, so
            // "CUDA Version 11.8.89" becomes 11.8.0.
            var lines = System.IO.File.ReadAllText(cudaPath.Combine("version.txt").ToString()).Split(' ');
            var version = lines[2].Trim().Split(".");
            major = int.Parse(version[0]);
            minor = int.Parse(version[1]);
            return new List<(NPath, Version)> { (cudaPath, new Version(major, minor, build)) };
        }

        // When neither file exists, the path is still reported, with version 0.0.0.
        return new List<(NPath, Version)> { (cudaPath, new Version(major, minor, build)) };
    }
    
    static IDictionary<NPath, Version> GetAllInstalledVersions()
    {
        var dictionary = new Dictionary<NPath, Version>();

        var fromEnvVariables = GetAllInstalledVersionsEnvVariables();
        
        foreach (var cuda in fromEnvVariables)
        {
            // If a path appears twice, the first version found for it is kept.
            if (!dictionary.ContainsKey(cuda.cudaPath))
                dictionary[cuda.cudaPath] = cuda.cudaVersion;
        }

        return dictionary;
    }
}
