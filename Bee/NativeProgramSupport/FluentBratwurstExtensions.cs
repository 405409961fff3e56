/*
 * Builds a fluent chain for picking a Bratwurst toolchain. Bratwurst() gives the platform node,
 * Sdk_15_2 or Sdk_16_4 fixes the SDK version, and Arm64() creates the device toolchain. Putting
 * Simulator() before the version call switches to the simulator overloads, which end in x64(). The
 * final call looks for the SDK of that version in downloads or on the system.
 */
using System;
using Bee.Toolchain.Bratwurst;
using Bee.Core;
using Bee.Toolchain.Xcode;

namespace Bee.NativeProgramSupport
{
    public static class FluentBratwurstExtensions
    {
        public static FluentPlatform<BratwurstPlatform> Bratwurst(this FluentPlatforms c) => new FluentPlatform<BratwurstPlatform>();

        /// <summary>
        /// Holds the version chosen by an Sdk_ method. Its constructor is internal, so outside code
        /// gets one only through those methods.
        /// </summary>
        public sealed class FluentBratwurstSdk
        {
            private Version SdkVersion { get; }

            internal FluentBratwurstSdk(Version version) => SdkVersion = version;

            public BratwurstToolchain Arm64() =>
                new BratwurstToolchain(BratwurstSdk.LocatorArm64.FindSdkInDownloadsOrSystem(SdkVersion));
        }

        public sealed class FluentBratwurstSimulatorSdk
        {
            private Version SdkVersion { get; }

            internal FluentBratwurstSimulatorSdk(Version version) => SdkVersion = version;

            public BratwurstToolchain x64() =>
                new BratwurstToolchain(BratwurstSdk.LocatorSimulatorX64.FindSdkInDownloadsOrSystem(SdkVersion));
        }

        /// <summary>
        /// Has no members; it exists only to select the simulator overloads of Sdk_15_2 and
        /// Sdk_16_4.
        /// </summary>
        public sealed class FluentBratwurstSimulator
        {
        }

        public static FluentBratwurstSimulator Simulator(this FluentPlatform<BratwurstPlatform> c) => new FluentBratwurstSimulator();

        /// <summary>
        /// The version is fixed by the method name; the receiver only anchors the chain.
        /// </summary>
        public static FluentBratwurstSdk Sdk_15_2(this FluentPlatform<BratwurstPlatform> c) => new FluentBratwurstSdk(new Version(15,2));
        public static FluentBratwurstSimulatorSdk Sdk_15_2(this FluentBratwurstSimulator c) => new FluentBratwurstSimulatorSdk(new Version(15, 2));
        
        public static FluentBratwurstSdk Sdk_16_4(this FluentPlatform<BratwurstPlatform> c) => new FluentBratwurstSdk(new Version(16,4));
        public static FluentBratwurstSimulatorSdk Sdk_16_4(this FluentBratwurstSimulator c) => new FluentBratwurstSimulatorSdk(new Version(16, 4));
    }
}
