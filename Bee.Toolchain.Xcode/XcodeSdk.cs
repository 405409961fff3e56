/*
 * Represents a clang SDK made from an Xcode installation, one of its platform SDKs and a target
 * architecture. Path, version, sysroot and platform come from the platform SDK, while compiler and
 * linker paths come from the installation's bin directory. It counts as downloadable if either the
 * installation or the platform SDK is. Ordering uses installation version first, then platform SDK
 * version.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.Toolchain.LLVM;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public class XcodeSdk : ClangSdk
    {
        public XcodeInstallation Installation { get; }
        public XcodePlatformSdk PlatformSdk { get; }

        public override NPath Path => PlatformSdk.Path;
        public override System.Version Version => PlatformSdk.Version;
        public override Architecture Architecture { get; }
        public override Platform Platform => XcodePlatformSdk.PlatformFor(PlatformSdk.PlatformIdentifier);

        /// <summary>
        /// Only the iPhone, Apple TV and XR simulator identifiers count as simulator targets; every
        /// other platform is treated as a device.
        /// </summary>
        public override bool TargetsSimulator
        {
            get
            {
                switch (PlatformSdk.PlatformIdentifier)
                {
                    case XcodePlatformSdk.Identifier.iPhoneSimulator:
                    case XcodePlatformSdk.Identifier.AppleTVSimulator:
                    case XcodePlatformSdk.Identifier.XRSimulator:
                        return true;
                    default:
                        return false;
                }
            }
        }
        

        public virtual NPath BinPath => Installation.BinPath;

        public virtual NPath LibPath => Installation.LibPath;

        public virtual NPath DarwinLibPath => LibPath.Combine("clang/14.0.0/lib/darwin");

        public override bool SupportedOnHostPlatform => Installation.SupportedOnHostPlatform;

        public override NPath SysRoot => PlatformSdk.Path;
        public override NPath CppCompilerPath => BinPath.Combine($"clang++{(HostPlatform.Exe)}");
        public override NPath StaticLinkerPath => BinPath.Combine($"libtool{HostPlatform.Exe}");
        /// <summary>
        /// Dynamic linking is driven through clang++ rather than a separate linker binary, while
        /// static archives use libtool.
        /// </summary>
        public override NPath DynamicLinkerPath => BinPath.Combine($"clang++{HostPlatform.Exe}");
        
        public XcodeSdk(XcodeInstallation installation, XcodePlatformSdk platformSdk, Architecture architecture) : base(installation.IsDownloadable || platformSdk.IsDownloadable)
        {
            Architecture = architecture;
            Installation = installation;
            PlatformSdk = platformSdk;
        }

        public override int CompareTo(Locatable other)
        {
            // Comparing with itself returns 0 immediately.
            if (this == other) return 0;
            // Any Locatable that is not an XcodeSdk sorts below this one.
            if (!(other is XcodeSdk otherXcodeSdk)) return 1;
            // Installation 15.0 against 14.3 decides the order without looking further; only equal
            // installation versions fall back to comparing platform SDK versions.
            int compareResult = Comparer<System.Version>.Default.Compare(Installation.Version, otherXcodeSdk.Installation.Version);
            return compareResult == 0 ? Comparer<System.Version>.Default.Compare(PlatformSdk.Version, otherXcodeSdk.PlatformSdk.Version) : compareResult;
        }

        public override bool Equals(object obj)
        {
            return obj is XcodeSdk xcodeSdk && base.Equals(xcodeSdk) && Installation.Equals(xcodeSdk.Installation) &&
                   PlatformSdk.Equals(xcodeSdk.PlatformSdk);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();
            // Multiplying by 397 before each XOR mixes the fields, so swapping installation and
            // platform SDK hashes gives a different result.
            hash = hash * 397 ^ Installation.GetHashCode();
            hash = hash * 397 ^ PlatformSdk.GetHashCode();
            return hash;
        }
    }
}
