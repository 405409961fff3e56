/*
 * Describes the Microsoft.VCLibs extension SDK, built by reflection from one of two private
 * constructors, one for each way an extension SDK is found.
 */
using System;
using JetBrains.Annotations;
using NiceIO;

namespace Bee.Toolchain.VisualStudio;

public sealed class MicrosoftVcLibs : MsvcExtensionSdk
{
    public static MsvcExtensionSdkLocator<MicrosoftVcLibs> Locator => new MsvcExtensionSdkLocator<MicrosoftVcLibs>("Microsoft.VCLibs");

    /// <summary>
    /// This is a fixed relative path under the SDK folder that does not change with Version.
    /// </summary>
    public NPath AppxDebugX64 => Path.Combine("Appx/Debug/x64/Microsoft.VCLibs.x64.Debug.14.00.appx");

    [UsedImplicitly]
    private MicrosoftVcLibs(Version version, NPath sdkPath)
        : base(version, sdkPath)
    {
    }

    [UsedImplicitly]
    private MicrosoftVcLibs(Version version, Version visualStudioVersion, Version toolsetVersion, NPath sdkPath)
        : base(version, visualStudioVersion, toolsetVersion, sdkPath)
    {
    }
}
