/*
 * Defines the visionOS pieces for the Xcode toolchain: an app package format that marks bundles
 * for the AppleXR device family, an SDK type with three static locators, and a toolchain that
 * names its actions and uses that package format. Two providers create the matching SDKs and the
 * Xcode installation from the same Stevedore artifact. That artifact contains Xcode 15.2.0 and SDK
 * 1.0. Both providers are iterators, so the artifact is only touched once something enumerates
 * them.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using Bee.Stevedore.Program;
using Bee.Core.Stevedore;
using NiceIO;

namespace Bee.Toolchain.VisionOS
{
    public class VisionOSAppPackageFormat : AppleDeviceUnsignedBundleAppPackageFormat
    {
        protected override AppManifestSettings DefaultManifestSettingsFor(SpecificAppPackage package, Sdk sdk, Architecture[] supportedArchitectures)
        {
            var settings = base.DefaultManifestSettingsFor(package, sdk, supportedArchitectures);
            // The base settings are cast to the plist settings type, which throws if the base
            // returns another type. The `with` expression then copies them with only
            // `DeviceFamilies` replaced by AppleXR.
            return ((AppleDeviceAppPListManifestSettings)settings) with {DeviceFamilies = new [] {AppleDeviceFamily.AppleXR}};
        }
    }

    public class VisionOSSdk : XcodeSdk
    {
        public VisionOSSdk(XcodeInstallation installation, XcodePlatformSdk sdk, Architecture architecture) : base(installation, sdk, architecture)
        {
        }
        /// <summary>
        /// Each locator pairs a platform SDK identifier with an architecture and builds the result
        /// through the `VisionOSSdk` constructor.
        /// </summary>
        public static XcodeSdkLocator<VisionOSSdk> LocatorArm64 { get; } =
            new XcodeSdkLocator<VisionOSSdk>(XcodePlatformSdk.Identifier.VisionOSARM64, Architecture.Arm64, XcodeSdkLocator<VisionOSSdk>.UseConstructor);
        
        public static XcodeSdkLocator<VisionOSSdk> LocatorSimulatorArm64 { get; } =
            new XcodeSdkLocator<VisionOSSdk>(XcodePlatformSdk.Identifier.VisionOSSimulatorArm64, Architecture.Arm64, XcodeSdkLocator<VisionOSSdk>.UseConstructor);
        
        /// <summary>
        /// This locator uses the same simulator identifier as the one above and differs only in its
        /// x64 architecture.
        /// </summary>
        public static XcodeSdkLocator<VisionOSSdk> LocatorSimulatorX64 { get; } =
            new XcodeSdkLocator<VisionOSSdk>(XcodePlatformSdk.Identifier.VisionOSSimulatorArm64, Architecture.x64, XcodeSdkLocator<VisionOSSdk>.UseConstructor);

    }
    
    public class VisionOSToolchain : XcodeToolchain
    {
        /// <summary>
        /// Simulator SDKs add "_sim_" to the name. With platform display name P and architecture A,
        /// a simulator build gives "P_sim_A" and a device build gives "P_A", so the two builds get
        /// different action names.
        /// </summary>
        public override string ActionName => Sdk.TargetsSimulator ? $"{Platform.DisplayName}_sim_{Architecture.DisplayName}" : $"{Platform.DisplayName}_{Architecture.DisplayName}";
        public override AppPackageFormat AppPackageFormat { get; }

        /// <summary>
        /// By default the minimum OS version is "1.0" and the standard library is C++.
        /// </summary>
        public VisionOSToolchain(VisionOSSdk xcode, string minOSVersion="1.0", StdLib stdlib = StdLib.Cpp): base(xcode, minOSVersion, stdlib)
        {
            AppPackageFormat = new VisionOSAppPackageFormat();
        }
    }

    public class VisionOSSdkProvider : SdkProvider<XcodeSdk>
    {
        public override IEnumerable<XcodeSdk> Provide()
        {
            // Because this is an iterator, the blocked check runs when enumeration starts. If the
            // repository named here is blocked, the method yields nothing.
            if (((RepoName)"unity-internal").IsBlocked())
                yield break;
            var artifact = StevedoreArtifact.UnityInternal("visionos-toolchain/15.2-15C500b-1.0_0ca8f9879ae956df3ddb2c9ad91a99fc913a95a2bb7b323227b6cdbb03a86e65.7z");
            var xcodeVersion = new Version(15,2,0);
            {
                var sdkVersion = new Version("1.0");
                var xcodeApp = new XcodeInstallation($"{artifact.Path}/Xcode.app", xcodeVersion, true);
                // All three SDKs share one Xcode installation: a device Arm64 SDK, then simulator
                // SDKs for Arm64 and x64.
                yield return new VisionOSSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.VisionOSARM64).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
                yield return new VisionOSSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.VisionOSSimulatorArm64).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.Arm64);
                yield return new VisionOSSdk(xcodeApp, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.VisionOSSimulatorArm64).PackagedDefaultFrom(xcodeApp, sdkVersion), Architecture.x64);
            }
        }
    }
    
    public class VisionOSXcodeProvider : SdkProvider<XcodeInstallation>
    {
        public override IEnumerable<XcodeInstallation> Provide()
        {
            if (((RepoName)"unity-internal").IsBlocked())
                yield break;
            // The artifact and Xcode version here repeat the ones in the SDK provider, so a change
            // to one should be made to both.
            var artifact = StevedoreArtifact.UnityInternal("visionos-toolchain/15.2-15C500b-1.0_0ca8f9879ae956df3ddb2c9ad91a99fc913a95a2bb7b323227b6cdbb03a86e65.7z");
            var xcodeVersion = new Version(15,2,0);
            yield return new XcodeInstallation($"{artifact.Path}/Xcode.app", xcodeVersion, true);
        }
    }
}
