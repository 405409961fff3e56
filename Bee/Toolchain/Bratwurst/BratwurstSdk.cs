/*
 * Xcode SDK type for the Bratwurst platform that adds two shared locators, one for the Arm64
 * device SDK and one for the x64 simulator SDK.
 */
using Bee.Core;
using Bee.Toolchain.Xcode;
using NiceIO;

namespace Bee.Toolchain.Bratwurst
{
    public class BratwurstSdk : XcodeSdk
    {
        /// <summary>
        /// FluentBratwurstSdk.Arm64 searches this locator for the requested version.
        /// </summary>
        public static XcodeSdkLocator<BratwurstSdk> LocatorArm64 { get; } =
            new XcodeSdkLocator<BratwurstSdk>(XcodePlatformSdk.Identifier.BratwurstArm64, Architecture.Arm64, XcodeSdkLocator<BratwurstSdk>.UseConstructor);

        /// <summary>
        /// FluentBratwurstSimulatorSdk.x64 searches this locator in the same way.
        /// </summary>
        public static XcodeSdkLocator<BratwurstSdk> LocatorSimulatorX64 { get; } =
            new XcodeSdkLocator<BratwurstSdk>(XcodePlatformSdk.Identifier.BratwurstSimulatorX64, Architecture.x64, XcodeSdkLocator<BratwurstSdk>.UseConstructor);

        public BratwurstSdk(XcodeInstallation installation, XcodePlatformSdk sdk, Architecture architecture) : base(installation, sdk, architecture)
        {
        }
    }
}
