/*
 * Supplies prebuilt Bratwurst SDKs and Xcode installations from two packaged toolchain artifacts.
 * Each artifact's Xcode.app path becomes an XcodeInstallation. The SDK provider pairs each
 * installation with an Arm64 device SDK and an x64 simulator SDK, while the installation provider
 * yields the installations alone. Both are iterators, so the blocked check and artifact lookups
 * run only when the sequence is enumerated.
 */
using System.Collections.Generic;
using System;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Stevedore.Program;
using Bee.Toolchain.Xcode;
using NiceIO;

namespace Bee.Toolchain.Bratwurst
{
    public class BratwurstSdkProvider : SdkProvider<XcodeSdk>
    {
        public override IEnumerable<XcodeSdk> Provide()
        {
            // A blocked repo gives an empty sequence, not an error.
            if (RepoNameExtensions.IsBlocked((RepoName)"unity-internal"))
                yield break;

            var bratwurstArtifactFor_14_3 = StevedoreArtifact.UnityInternal("bratwurst-toolchain/14.3_14E222b_16.4_056c49acb8951cb45898dacbdd40f4a007074c41edd904654cf4fc42e616f43f.7z");
            // The installation sits inside the artifact's directory at Xcode.app and is declared
            // as version 14.3.0.
            var xcode14_3 = new XcodeInstallation(bratwurstArtifactFor_14_3.Path + "/Xcode.app", new Version(14, 3, 0), followSelectSymlink: true);
            // Takes the platform SDK packaged by default in Xcode 14.3.0 at version 16.4, which
            // matches Sdk_16_4 in the fluent chain; this one is Arm64, and the next is the x64
            // simulator.
            yield return new BratwurstSdk(xcode14_3, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.BratwurstArm64).PackagedDefaultFrom(xcode14_3, new Version(16, 4)), Architecture.Arm64);
            yield return new BratwurstSdk(xcode14_3, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.BratwurstSimulatorX64).PackagedDefaultFrom(xcode14_3, new Version(16, 4)), Architecture.x64);

            var bratwurstArtifactFor_13_2 = StevedoreArtifact.UnityInternal("bratwurst-toolchain/13.2.1_13C100_15.2_aae19d554ce6986cc87363f9370a311288146e99e5b6589fada1624b8810140d.7z");
            var xcode13_2 = new XcodeInstallation(bratwurstArtifactFor_13_2.Path + "/Xcode.app", new Version(13, 2, 1), followSelectSymlink: true);
            // Same pairing for Xcode 13.2.1 with SDK version 15.2. It comes after the 16.4 set, so
            // in-order enumeration meets the newer SDKs first.
            yield return new BratwurstSdk(xcode13_2, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.BratwurstArm64).PackagedDefaultFrom(xcode13_2, new Version(15, 2)), Architecture.Arm64);
            yield return new BratwurstSdk(xcode13_2, XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.BratwurstSimulatorX64).PackagedDefaultFrom(xcode13_2, new Version(15, 2)), Architecture.x64);
        }
    }

    /// <summary>
    /// Yields the same two installations as BratwurstSdkProvider, in the same order and with the
    /// same paths and versions.
    /// </summary>
    public class BratwurstXcodeProvider : SdkProvider<XcodeInstallation>
    {
        public override IEnumerable<XcodeInstallation> Provide()
        {
            // As above, a blocked repo ends the sequence with nothing yielded.
            if (RepoNameExtensions.IsBlocked((RepoName)"unity-internal"))
                yield break;

            var bratwurstArtifactFor_14_3 = StevedoreArtifact.UnityInternal("bratwurst-toolchain/14.3_14E222b_16.4_056c49acb8951cb45898dacbdd40f4a007074c41edd904654cf4fc42e616f43f.7z");
            yield return new XcodeInstallation(bratwurstArtifactFor_14_3.Path + "/Xcode.app", new Version(14, 3, 0), followSelectSymlink: true);
            var bratwurstArtifactFor_13_2 = StevedoreArtifact.UnityInternal("bratwurst-toolchain/13.2.1_13C100_15.2_aae19d554ce6986cc87363f9370a311288146e99e5b6589fada1624b8810140d.7z");
            yield return new XcodeInstallation(bratwurstArtifactFor_13_2.Path + "/Xcode.app", new Version(13, 2, 1), followSelectSymlink: true);
        }
    }
}
