/*
 * Builds a fluent chain for choosing a visionOS toolchain: `VisionOS()` starts it, `Sdk_1_0` picks
 * the device SDK at version 1.0, and `Simulator().Sdk_1_0` picks the simulator SDK at that
 * version. The final `Arm64()` or `x64()` call finds the SDK through the matching static locator
 * on `VisionOSSdk` and wraps it in a new `VisionOSToolchain`. The `fluent` receivers carry no
 * state; their types only decide which overloads can come next.
 */
using System;
using Bee.Core;
using Bee.Toolchain.Xcode;
using Bee.Toolchain.VisionOS;
using NiceIO;
using System.Runtime.CompilerServices;

namespace Bee.NativeProgramSupport
{
    public static class FluentVisionOSExtensions
    {
        /// <summary>
        /// VisionOSPlatform.
        /// </summary>
        public static FluentPlatform<VisionOSPlatform> VisionOS(this FluentPlatforms fluent) => new FluentPlatform<VisionOSPlatform>();

        public static FluentVisionOSSimulator Simulator(this FluentPlatform<VisionOSPlatform> fluent) =>
            new FluentVisionOSSimulator();
        
        /// <summary>
        /// Both overloads share the name `Sdk_1_0`, so the receiver type decides the result: the
        /// platform gives a device SDK builder and the simulator step gives a simulator one.
        /// </summary>
        public static FluentVisionOSSdk Sdk_1_0(this FluentPlatform<VisionOSPlatform> fluent) => new FluentVisionOSSdk(new Version(1, 0));
        public static FluentVisionOSSimulatorSdk Sdk_1_0(this FluentVisionOSSimulator fluent) => new FluentVisionOSSimulatorSdk(new Version(1, 0));


        public sealed class FluentVisionOSSdk
        {
            private Version SdkVersion { get; }

            /// <summary>
            /// Holds the requested SDK version until an architecture method is called.
            /// </summary>
            internal FluentVisionOSSdk(Version version) => SdkVersion = version;
            public VisionOSToolchain Arm64() => new(VisionOSSdk.LocatorArm64.FindSdkInDownloadsOrSystem(SdkVersion));
        }
        public sealed class FluentVisionOSSimulatorSdk
        {
            private Version SdkVersion { get; }

            internal FluentVisionOSSimulatorSdk(Version version) => SdkVersion = version;
            /// <summary>
            /// Each architecture method runs a fresh lookup on every call.
            /// </summary>
            public VisionOSToolchain Arm64() => new(VisionOSSdk.LocatorSimulatorArm64.FindSdkInDownloadsOrSystem(SdkVersion));
            public VisionOSToolchain x64() => new(VisionOSSdk.LocatorSimulatorX64.FindSdkInDownloadsOrSystem(SdkVersion));
        }

        /// <summary>
        /// Has no state; its type only makes the simulator `Sdk_1_0` overload reachable.
        /// </summary>
        public sealed class FluentVisionOSSimulator
        {
            public FluentVisionOSSimulator()
            {
            }
        }
    }
}
