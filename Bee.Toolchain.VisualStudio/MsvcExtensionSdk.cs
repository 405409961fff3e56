/*
 * Base for Visual Studio extension SDKs, found either as a versioned folder on disk or inside a
 * downloadable MSVC installation. The generic factories build the concrete subclass by reflection
 * through its non-public constructors. They take the version from the folder name or from the
 * caller. Equality depends on the SDK path alone.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Tools;

namespace Bee.Toolchain.VisualStudio;

public abstract class MsvcExtensionSdk : Locatable
{
    public override Version Version { get; }

    [UsedImplicitly]
    protected MsvcExtensionSdk(Version version, NPath sdkPath)
    {
        Version = version;
        Path = sdkPath;
        VisualStudioVersion = null;
        ToolsetVersion = null;
        IsDownloadable = false;
    }

    [UsedImplicitly]
    protected MsvcExtensionSdk(Version version, Version visualStudioVersion, Version toolsetVersion, NPath sdkPath) : this(version, sdkPath)
    {
        VisualStudioVersion = visualStudioVersion;
        ToolsetVersion = toolsetVersion;
        IsDownloadable = true;
    }

    public Version VisualStudioVersion { get; }

    public Version ToolsetVersion { get; }

    public override bool SupportedOnHostPlatform => HostPlatform.IsWindows;

    public NPath Path { get; }

    internal static T FromPath<T>(NPath sdkPath) where T : MsvcExtensionSdk
    {
        // The folder name must parse as a version, so .../Microsoft.VCLibs/14.0 gives 14.0. Any
        // other name returns null.
        if (!Version.TryParse(sdkPath.FileName, out var version))
            return null;

        // Each subclass must declare a non-public constructor taking a Version and an NPath, or
        // creation fails.
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { version, sdkPath }, null);
    }

    internal static T FromDownloadableMsvc<T>(string directoryName, Version version, MsvcVersions.MsvcInstallation msvc) where T : MsvcExtensionSdk
    {
        var path = msvc.VisualStudioDirectory.Combine("ExtensionSDKs", directoryName, version.ToString());
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { version, msvc.Version, msvc.ToolsetVersion, path }, null);
    }

    internal static T DummyFrom<T>(string directoryName, Version version) where T : MsvcExtensionSdk
    {
        return FromPath<T>($"__unable_to_locate__/ExtensionSDKs/{directoryName}/{version}");
    }

    public override bool Equals(object obj)
    {
        return obj is MsvcExtensionSdk other &&
            Equals(Path, other.Path);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return base.GetHashCode() * 397 ^ Path.GetHashCode();
        }
    }
}
