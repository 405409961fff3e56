/*
 * Extension methods on an Android fluent platform choose an NDK version and return a builder whose
 * architecture methods locate that version for one CPU target and wrap it in a toolchain.
 */
using Bee.Core;
using Bee.Toolchain.Android;

namespace Bee.NativeProgramSupport
{
    public static class FluidAndroidExtensions
    {
        /// <summary>
        /// Only the version constant reaches the builder; the receiver makes these methods
        /// available on Android platforms.
        /// </summary>
        public static FluentAndroidNdk r16b(this FluentPlatform<AndroidPlatform> c) => new FluentAndroidNdk(AndroidNdkR16B.k_Version);

        public static FluentAndroidNdk r19(this FluentPlatform<AndroidPlatform> c) => new FluentAndroidNdk(AndroidNdkR19.k_Version);

        public static FluentAndroidNdk r21d(this FluentPlatform<AndroidPlatform> c) => new FluentAndroidNdk(AndroidNdkR21D.k_Version);

        public sealed class FluentAndroidNdk
        {
            /// <summary>
            /// Set once by the constructor and passed unchanged to each architecture's locator.
            /// </summary>
            private System.Version SdkVersion { get; }

            internal FluentAndroidNdk(System.Version version)
            {
                SdkVersion = version;
            }

            /// <summary>
            /// Each call invokes the architecture's locator anew, searching downloads or the system
            /// for the stored version.
            /// </summary>
            public AndroidNdkToolchain Armv7() => new AndroidNdkToolchain(AndroidNdk.LocatorArmv7.FindSdkInDownloadsOrSystem(SdkVersion));
            public AndroidNdkToolchain Arm64() => new AndroidNdkToolchain(AndroidNdk.LocatorArm64.FindSdkInDownloadsOrSystem(SdkVersion));
            public AndroidNdkToolchain x86() => new AndroidNdkToolchain(AndroidNdk.Locatorx86.FindSdkInDownloadsOrSystem(SdkVersion));
            public AndroidNdkToolchain x64() => new AndroidNdkToolchain(AndroidNdk.Locatorx64.FindSdkInDownloadsOrSystem(SdkVersion));
        }
    }
}
