/*
 * Supplies one Microsoft.VCLibs 14.0 extension SDK for each downloadable MSVC installation whose
 * toolset is 14.27 or newer.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio;

[UsedImplicitly]
public class MsvcExtensionSdkProvider : SdkProvider<MsvcExtensionSdk>
{
    public override IEnumerable<MsvcExtensionSdk> Provide()
    {
        // The path comes out as <VisualStudioDirectory>/ExtensionSDKs/Microsoft.VCLibs/14.0.
        foreach (var msvc in AllDownloadableThatSupportsExtensionSdks)
            yield return MsvcExtensionSdk.FromDownloadableMsvc<MicrosoftVcLibs>("Microsoft.VCLibs", new Version(14, 0), msvc);
    }

    public static IEnumerable<MsvcVersions.MsvcInstallation> AllDownloadableThatSupportsExtensionSdks
    {
        get
        {
            var toolsetVersionWeStartedTrackingExtensionsSdks = new Version(14, 27);
            foreach (var msvc in MsvcVersions.MsvcInstallation.Locator.DownloadableSdks)
            {
                // Version compares component by component, so toolset 14.26 is skipped while 14.27
                // and later pass.
                if (msvc.ToolsetVersion < toolsetVersionWeStartedTrackingExtensionsSdks)
                    continue;

                yield return msvc;
            }
        }
    }
}
