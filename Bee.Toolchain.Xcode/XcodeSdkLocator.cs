/*
 * Finds Xcode SDKs for one platform and architecture by pairing an Xcode installation with a
 * platform SDK, then building the SDK object through a supplied factory. The platform identifier
 * chooses both the reported Platform and the platform SDK locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.Xcode
{
    public class XcodeSdkLocator<T> : SdkLocator<T> where T : XcodeSdk
    {
        protected override Platform Platform { get; }
        protected override Architecture Architecture { get; }
        private XcodePlatformSdkLocator PlatformSdkLocator { get; }
        private CreateSdk CreateSdkFunc { get; }

        /// <summary>
        /// The factory is kept and is the only way SDK objects of type T are built here.
        /// </summary>
        public XcodeSdkLocator(XcodePlatformSdk.Identifier platformIdentifier, Architecture architecture, CreateSdk createSdkFunc) : base(null)
        {
            Architecture = architecture;
            CreateSdkFunc = createSdkFunc;
            Platform = XcodePlatformSdk.PlatformFor(platformIdentifier);
            PlatformSdkLocator = XcodePlatformSdk.LocatorFor(platformIdentifier);
        }

        public override T UserDefault
        {
            get
            {
                // A user default exists only when both an installation and a platform SDK have
                // user defaults. If either is missing, the result is null.
                var installation = XcodeInstallation.Locator.UserDefault;
                var platformSdk = PlatformSdkLocator.UserDefault;
                if (installation == null || platformSdk == null)
                    return null;

                return CreateSdkFunc(installation, platformSdk, Architecture);
            }
        }
        /// <summary>
        /// Takes every system installation and every platform SDK found inside it, so two
        /// installations with three SDKs each give six results.
        /// </summary>
        protected override IEnumerable<T> ScanForSystemInstalledSdks() =>
            from installation in XcodeInstallation.Locator.SystemInstalledSdks
            from sdk in PlatformSdkLocator.ScanForSystemInstalledSdks(installation)
            select CreateSdkFunc(installation, sdk, Architecture);

        /// <summary>
        /// Uses the default installation, or a dummy one when none exists, together with a dummy
        /// platform SDK of the requested version.
        /// </summary>
        public override T DummyFromVersion(Version version) =>
            CreateSdkFunc(XcodeInstallation.Locator.UserDefaultOrDummy, PlatformSdkLocator.DummyFromVersion(version), Architecture);

        /// <summary>
        /// Provided SDKs for another platform are rejected before the base checks run.
        /// </summary>
        protected override bool ShouldOfferProvidedLocatable(T s) =>
            PlatformSdkLocator.PlatformSdkIdentifier == s.PlatformSdk.PlatformIdentifier && base.ShouldOfferProvidedLocatable(s);

        public delegate T CreateSdk(XcodeInstallation installation, XcodePlatformSdk sdk, Architecture arch);
        /// <summary>
        /// Uses reflection, so T needs a public constructor taking the installation, platform SDK
        /// and architecture. Otherwise creation fails at runtime.
        /// </summary>
        public static CreateSdk UseConstructor { get; } = (installation, sdk, arch) => (T)Activator.CreateInstance(typeof(T), installation, sdk, arch)!;
    }
}
