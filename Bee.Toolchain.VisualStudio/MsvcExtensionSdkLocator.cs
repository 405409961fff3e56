/*
 * Finds extension SDKs of one kind, named by a directory, among downloadable MSVC installations
 * and system install locations. If none is found, it falls back to a dummy SDK at a placeholder
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio;

public class MsvcExtensionSdkLocator<T> : Locator<T>
    where T : MsvcExtensionSdk
{
    public MsvcExtensionSdkLocator(string directoryName) : base((LocatableProvider[])null)
    {
        DirectoryName = directoryName;
    }

    public string DirectoryName { get; }

    public override T DummyFromVersion(Version version) => MsvcExtensionSdk.DummyFrom<T>(DirectoryName, version);

    /// <summary>
    /// Picks the highest installed version, or null if no SDK is found.
    /// </summary>
    public override T UserDefault => SystemInstalledSdks.OrderByDescending(sdk => sdk.Version).FirstOrDefault();

    protected override IEnumerable<T> ScanForSystemInstalledSdks()
    {
        // Any folder under these locations that holds an SDKManifest.xml counts. Its folder name
        // gives the version, and names that do not parse are dropped.
        return ScanCommonLocationsFor($"Microsoft SDKs/Windows Kits/10/ExtensionSDKs/{DirectoryName}")
            .Concat(ScanCommonLocationsFor($"Windows Kits/10/ExtensionSDKs/{DirectoryName}"))
            .SelectMany(location => location.Files("SDKManifest.xml", true))
            .Select(path => path.Parent)
            .Select(MsvcExtensionSdk.FromPath<T>)
            .Where(sdk => sdk != null);
    }

    /// <summary>
    /// Tries three sources in order: a downloadable SDK that matches the version, installation and
    /// toolset exactly, then any system SDK of that version, then a dummy instead of null.
    /// </summary>
    public T FindSdkInDownloadsOrSystem(MsvcVersions.MsvcInstallation installation, Version version)
    {
        var fromDownload = DownloadableSdks
            .FirstOrDefault(sdk =>
                    sdk.Version == version &&
                    sdk.VisualStudioVersion == installation.Version &&
                    sdk.ToolsetVersion == installation.ToolsetVersion &&
                    sdk.IsDownloadable == installation.IsDownloadable &&
                    sdk.SupportedOnHostPlatform);

        if (fromDownload != null)
            return fromDownload;

        var fromSystem = SystemInstalledSdks
            .FirstOrDefault(sdk => sdk.Version == version && sdk.SupportedOnHostPlatform);

        if (fromSystem != null)
            return fromSystem;

        return DummyFromVersion(version);
    }
}
