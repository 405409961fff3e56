/*
 * Lets build code choose a tvOS toolchain by chaining calls, e.g.
 * AppleTv().Simulator().Sdk_14_2().Arm64(), and supplies the SDKs those calls can resolve to. Each
 * Sdk_ method fixes a version, and the architecture method asks one of three static locators on
 * AppleTvSdk for an SDK of that version. AppleTvSdkProvider lists the downloadable SDK packages,
 * each paired with the Xcode release it ships in. The resulting AppleTvToolchain picks a default
 * minimum OS from the SDK version and packages apps as unsigned bundles marked for the television
 * device family.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Stevedore.Program;
using Bee.Toolchain.Xcode;
using NiceIO;

namespace Bee.NativeProgramSupport
{
/// <summary>
/// Chain order is AppleTv(), then Sdk_ directly for device builds or Simulator() first, then an
/// architecture method; the receiver types only carry the chain and hold no data.
/// </summary>
public static class FluentAppleTvExtensions
{
    public static FluentPlatform<TvosPlatform> AppleTv(this FluentPlatforms g)
    {
        return new FluentPlatform<TvosPlatform>();
    }

    /// <summary>
    /// Returns an empty marker type so that the Sdk_ overloads taking it produce simulator SDK
    /// builders instead of device ones.
    /// </summary>
    public static FluentAppleTvSimulator Simulator(this FluentPlatform<TvosPlatform> g)
    {
        return new FluentAppleTvSimulator();
    }

    public static FluentAppleTvSdk Sdk_10_0(this FluentPlatform<TvosPlatform> g)
    {
        return new FluentAppleTvSdk(new Version(10, 0));
    }

    public static FluentAppleTvSimulatorSdk Sdk_10_0(this FluentAppleTvSimulator g)
    {
        return new FluentAppleTvSimulatorSdk(new Version(10, 0));
    }

    public static FluentAppleTvSdk Sdk_14_2(this FluentPlatform<TvosPlatform> g)
    {
        return new FluentAppleTvSdk(new Version(14, 2));
    }

    public static FluentAppleTvSimulatorSdk Sdk_14_2(this FluentAppleTvSimulator g)
    {
        return new FluentAppleTvSimulatorSdk(new Version(14, 2));
    }

    public static FluentAppleTvSdk Sdk_15_2(this FluentPlatform<TvosPlatform> g)
    {
        return new FluentAppleTvSdk(new Version(15, 2));
    }

    public static FluentAppleTvSimulatorSdk Sdk_15_2(this FluentAppleTvSimulator g)
    {
        return new FluentAppleTvSimulatorSdk(new Version(15, 2));
    }

    /// <summary>
    /// Holds the chosen device SDK version until an architecture method builds the toolchain.
    /// </summary>
    public sealed class FluentAppleTvSdk
    {
        private Version SdkVersion { get; }

        internal FluentAppleTvSdk(Version version)
        {
            SdkVersion = version;
        }

        /// <summary>
        /// Device builds offer only Arm64; the cast exposes FindSdkInDownloadsOrSystem, which is
        /// called with the stored version.
        /// </summary>
        public Toolchain.TvOS.AppleTvToolchain Arm64()
        {
            return new Toolchain.TvOS.AppleTvToolchain(
                ((Locator<Toolchain.TvOS.AppleTvSdk>)Toolchain.TvOS.AppleTvSdk.LocatorArm64).FindSdkInDownloadsOrSystem(SdkVersion));
        }
    }

    /// <summary>
    /// Simulator counterpart of FluentAppleTvSdk, offering both x64 and Arm64 through the two
    /// simulator locators.
    /// </summary>
    public sealed class FluentAppleTvSimulatorSdk
    {
        private Version SdkVersion { get; }

        internal FluentAppleTvSimulatorSdk(Version version)
        {
            SdkVersion = version;
        }

        public Toolchain.TvOS.AppleTvToolchain x64()
        {
            return new Toolchain.TvOS.AppleTvToolchain(
                ((Locator<Toolchain.TvOS.AppleTvSdk>)Toolchain.TvOS.AppleTvSdk.LocatorSimulatorX64).FindSdkInDownloadsOrSystem(SdkVersion));
        }

        public Toolchain.TvOS.AppleTvToolchain Arm64()
        {
            return new Toolchain.TvOS.AppleTvToolchain(
                ((Locator<Toolchain.TvOS.AppleTvSdk>)Toolchain.TvOS.AppleTvSdk.LocatorSimulatorArm64).FindSdkInDownloadsOrSystem(SdkVersion));
        }
    }

    public sealed class FluentAppleTvSimulator
    {
    }
}
}

namespace Bee.Toolchain.TvOS
{
/// <summary>
/// Yields one AppleTvSdk per platform and architecture for each packaged Xcode, grouped by package:
/// 10.0, then 14.2, then 15.2.
/// </summary>
public class AppleTvSdkProvider : SdkProvider<XcodeSdk>
{
    public override IEnumerable<XcodeSdk> Provide()
    {
        // When this repository is blocked, the sequence is empty, so no packaged SDK can be found
        // this way.
        if (((RepoName)"unity-internal").IsBlocked())
            yield break;

        // 8.1.0
        {
            // The 10.0 package yields only device Arm64 and simulator x64; it has no simulator
            // Arm64 entry.
            var artifact = StevedoreArtifact.UnityInternal("ios-tvos-toolchain/8.0.0-8.1-8B62-10.1-10.0_06b8196fda0ad9cdd39fba0ed45a6e30ce5fe1c85c7992a42cc068a67b45baca.7z");
            var xcodeInstallVersion = new Version(8,1);
            var sdkVersion = new Version(10, 0);
            // The Xcode app sits directly under the extracted artifact folder.
            var xcodeApp = new XcodeInstallation(artifact.Path + "/Xcode.app", xcodeInstallVersion, true);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVOS).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVSimulator).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.x64);
        }

        //14.2.0
        {
            var artifact = StevedoreArtifact.UnityInternal("ios-tvos-toolchain/14.2_3e7a7d8c54fcc3c935eff832714b45d844645f9c7578f9c4e37eab22105d19d8.7z");
            // The Xcode version differs from the SDK version: SDK 14.2 ships inside Xcode 12.2.
            var xcodeInstallVersion = new Version(12, 2);
            var sdkVersion = new Version(14, 2);
            var xcodeApp = new XcodeInstallation(artifact.Path + "/Xcode.app", xcodeInstallVersion, true);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVOS).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVSimulator).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.x64);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVSimulator).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
        }

        //15.2.0
        {
            var artifact = StevedoreArtifact.UnityInternal("ios-tvos-toolchain/13.2.1-13C100-15.2_a5100f31950d7ba9fef66b9322da07b46afd9a77a5e52b09bdd5f3f9e99030ea.7z");
            // SDK 15.2 ships inside Xcode 13.2.1, so this version needs three parts.
            var xcodeInstallVersion = new Version(13,2,1);
            var sdkVersion = new Version(15, 2);
            var xcodeApp = new XcodeInstallation(artifact.Path + "/Xcode.app", xcodeInstallVersion, true);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVOS).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVSimulator).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.x64);
            yield return new AppleTvSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.AppleTVSimulator).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
        }
    }
}

/// <summary>
/// Adds no behaviour to XcodeSdk; its three static locators each pair one platform identifier with
/// one architecture and build instances through the constructor.
/// </summary>
public class AppleTvSdk : XcodeSdk
{
    public AppleTvSdk(XcodeInstallation installation, XcodePlatformSdk sdk, Architecture architecture) : base(installation, sdk, architecture)
    {
    }

    public static XcodeSdkLocator<AppleTvSdk> LocatorArm64 { get; } = new XcodeSdkLocator<AppleTvSdk>(XcodePlatformSdk.Identifier.AppleTVOS, Architecture.Arm64, XcodeSdkLocator<AppleTvSdk>.UseConstructor);

    public static XcodeSdkLocator<AppleTvSdk> LocatorSimulatorArm64 { get; } = new XcodeSdkLocator<AppleTvSdk>(XcodePlatformSdk.Identifier.AppleTVSimulator, Architecture.Arm64, XcodeSdkLocator<AppleTvSdk>.UseConstructor);

    public static XcodeSdkLocator<AppleTvSdk> LocatorSimulatorX64 { get; } = new XcodeSdkLocator<AppleTvSdk>(XcodePlatformSdk.Identifier.AppleTVSimulator, Architecture.x64, XcodeSdkLocator<AppleTvSdk>.UseConstructor);
}

public class AppleTvAppPackageFormat : AppleDeviceUnsignedBundleAppPackageFormat
{
    /// <summary>
    /// Keeps every base manifest setting and replaces only the device families with Television; the
    /// cast throws InvalidCastException if the base returns another settings type.
    /// </summary>
    protected override AppManifestSettings DefaultManifestSettingsFor(SpecificAppPackage package, Sdk sdk, Architecture[] supportedArchitectures)
    {
        return (AppleDeviceAppPListManifestSettings)base.DefaultManifestSettingsFor(package, sdk, supportedArchitectures) with
        {
            DeviceFamilies = new AppleDeviceFamily[] {AppleDeviceFamily.Television}
        };
    }
}

/// <summary>
/// With a 14.2 SDK and no minOSVersion, the minimum OS passed to the base is "14.2"; with 15.2 it
/// is "15.0".
/// </summary>
public class AppleTvToolchain : XcodeToolchain
{
    /// <summary>
    /// The default minimum OS is "15.0", or the SDK's own version when the xcode argument carries
    /// an older SDK.
    /// </summary>
    public AppleTvToolchain(AppleTvSdk xcode, string minOSVersion = null, StdLib stdlib = StdLib.LibCpp)
        : base(xcode, minOSVersion ?? (xcode.Version < new Version(15, 0) ? xcode.Version.ToString() : "15.0"), stdlib)
    {
        // Set here because the overriding property has only a getter, so the constructor is the
        // only place it can be assigned.
        AppPackageFormat = new AppleTvAppPackageFormat();
    }

    public override AppPackageFormat AppPackageFormat { get; }
}
}
