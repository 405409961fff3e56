/*
 * Declares an abstract provider for Visual Studio SDKs; its only member is a static property that
 * pairs every downloadable MSVC installation with every downloadable Windows 10 SDK.
 */
namespace Bee.Toolchain.VisualStudio
{
    using System;
    using System.Collections.Generic;
    using Bee.NativeProgramSupport;
    using Bee.Toolchain.VisualStudio.MsvcVersions;

    public abstract class VisualStudioSdkProvider : SdkProvider<VisualStudioSdk>
    {
        public static IEnumerable<Tuple<MsvcInstallation, Windows10Sdk>> AllMsvcAndSdkCombinations
        {
            get
            {
                // MSVC is the outer loop, so pairs come grouped by MSVC; 2 MSVC and 3 SDKs give 6
                // tuples, built lazily and re-read from both locators on each enumeration.
                foreach (var msvc in MsvcInstallation.Locator.DownloadableSdks)
                {
                    foreach (var win10Sdk in Windows10Sdk.Locator.DownloadableSdks)
                    {
                        yield return Tuple.Create(msvc, win10Sdk);
                    }
                }
            }
        }
    }
}
