/*
 * Models a Windows CUDA toolkit as a build SDK for one target architecture. CUDASdk wraps a
 * CUDAInstallation and takes its include, library and tool paths and its version from that
 * installation. CUDASdkLocator builds these SDKs from CUDAInstallation.Locator: either the newest
 * toolkit found on the host, or a dummy toolkit made from a version alone.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.Toolchain.VisualStudio.CUDAVersions;

namespace Bee.Toolchain.VisualStudio;

public class CUDASdk : Sdk
{
    public static CUDASdkLocator Locatorx64 => new CUDASdkLocator(new x64Architecture());
    public override Architecture Architecture { get; }
    public override Platform Platform { get; } = new WindowsPlatform();
    protected CUDAInstallation Installation { get; }
    private NPath LibDirectory { get; }
    /// <summary>
    /// Both conditions must hold: the host must be Windows, and the installation must accept this
    /// SDK's architecture.
    /// </summary>
    public override bool SupportedOnHostPlatform => HostPlatform.IsWindows && Installation.IsArchitectureSupported(Architecture);

    public CUDASdk(CUDAInstallation installation, Architecture architecture, bool isDownloadable = false) :
        base(isDownloadable)
    {
        Installation = installation;
        Architecture = architecture;
        // Path here is this SDK's own Path property, which reads Installation, so Installation
        // must be assigned first. The result is the toolkit's lib folder, or a lib folder under
        // the placeholder path when no installation is given.
        LibDirectory = Path.Combine("lib");
    }

    public override IEnumerable<NPath> IncludePaths
    {
        get
        {
            var results = new List<NPath>();
            results.Add(Installation.GetIncludeDirectories());

            return results;
        }
    }

    public override IEnumerable<NPath> LibraryPaths
    {
        get
        {
            var results = new List<NPath>();

            results.Add(Installation.GetLibDirectories(Architecture));

            return results;
        }
    }

    /// <summary>
    /// When there is no installation, this falls back to a fixed placeholder name, so Path itself
    /// never returns null.
    /// </summary>
    public override NPath Path => Installation?.CUDAToolkitDirectory ?? "__cuda12_sdk_missing__";

    public override NPath CppCompilerPath => Installation.GetCUDAToolPath(Architecture, "nvcc.exe");

    public override NPath StaticLinkerPath => Installation.GetCUDAToolPath(Architecture, "lib.exe");

    public override NPath DynamicLinkerPath => Installation.GetCUDAToolPath(Architecture, "nvlink.exe");

    public virtual Version CUDAVersion => Installation.Version;
    public virtual int SdkBuildVersion => Installation?.Version.Build ?? 0;
    /// <summary>
    /// Takes major and minor from the toolkit version and the build number from SdkBuildVersion, so
    /// toolkit 12.0.1 gives 12.0.1.
    /// </summary>
    public override Version Version => new(CUDAVersion.Major, CUDAVersion.Minor, SdkBuildVersion);

    public IEnumerable<NPath> GetLibraryDirectories(Architecture architecture)
    {
        // Uses the same folder names as CUDAInstallation, so x64 yields <toolkit>/lib/x64. Because
        // this is an iterator, the NotSupportedException for other architectures is raised only
        // when the sequence is enumerated.
        var arch = architecture switch
        {
            x86Architecture => "x86",
            x64Architecture => "x64",
            ARMv7Architecture => "arm",
            Arm64Architecture => "arm64",
            _ => throw new NotSupportedException($"Architecture {architecture} is not supported by CUDASDK!")
        };

        yield return LibDirectory.Combine(arch);
    }

    public override int GetHashCode()
    {
        var hashCode = base.GetHashCode() * 397;

        // The base hash is multiplied by 397 and XORed with the installation's hash. A null
        // Installation makes result null, so the method then returns 0.
        var result = Installation?.GetHashCode() is { } hash
            ? hashCode ^ hash
            : (int?)null;

        return result.GetValueOrDefault();
    }
}

public class CUDASdkLocator : SdkLocator<CUDASdk>
{
    protected override Platform Platform { get; } = new WindowsPlatform();

    public CUDASdkLocator(Architecture architecture) : base(null)
    {
        Architecture = architecture;
    }
    protected override Architecture Architecture { get; }

    /// <summary>
    /// Returns null when no toolkit is found; otherwise it wraps the newest installation for this
    /// locator's architecture.
    /// </summary>
    public override CUDASdk UserDefault
    {
        get
        {
            if (CUDAInstallation.Locator.UserDefault == null)
                return null;

            return new CUDASdk(CUDAInstallation.Locator.UserDefault, Architecture);
        }
    }

    public override CUDASdk DummyFromVersion(Version version)
    {
        // Version.Build is -1 when a version has only major and minor, so it is clamped to 0; for
        // example, 12.0 becomes 12.0.0.
        return new CUDASdk(CUDAInstallation.Locator.DummyFromVersion(new Version(version.Major, version.Minor, Math.Max(version.Build, 0))), Architecture);
    }
}
