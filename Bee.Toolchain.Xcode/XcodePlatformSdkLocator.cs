/*
 * Locates Xcode platform SDKs for a single platform identifier. System SDKs are found by listing
 * "*.sdk" directories in an Xcode installation's SDK search path whose names start with that
 * identifier. The code converts each one's SDKSettings.plist to JSON with plutil and reads its
 * Version. The parameterless scan repeats this for every system-installed Xcode. The user default
 * is the identifier's own SDK directory inside the user-default Xcode installation.
 */
using Bee.NativeProgramSupport;
using System.Linq;
using Bee.Tools;
using NiceIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bee.Toolchain.Xcode
{
    public class XcodePlatformSdkLocator : Locator<XcodePlatformSdk>
    {
        /// <summary>
        /// The identifier picks the search path, the expected "&lt;identifier&gt;.sdk" directory
        /// name, and which provided SDKs are accepted.
        /// </summary>
        protected internal XcodePlatformSdk.Identifier PlatformSdkIdentifier { get; }

        // HACK: resharper is seriously complaining about the virtual field initializer exceptions from parent constructor;
        // this hack prevents that, despite the fact that it makes absolutely no real difference whatsoever
        XcodePlatformSdk.Identifier HackedPlatformSdkIdentifier => PlatformSdkIdentifier;   

        public XcodePlatformSdkLocator(XcodePlatformSdk.Identifier platformSdkIdentifier)
        {
            PlatformSdkIdentifier = platformSdkIdentifier;
        }

        protected override bool ShouldOfferProvidedLocatable(XcodePlatformSdk s)
        {
            // Provided SDKs for a different platform are rejected before the base class applies
            // its own checks.
            return PlatformSdkIdentifier == s.PlatformIdentifier && base.ShouldOfferProvidedLocatable(s);
        }

        public override XcodePlatformSdk DummyFromVersion(System.Version version)
        {
            return new XcodePlatformSdk(DummyPathFromVersion(version), PlatformSdkIdentifier, version, false);
        }

        public override XcodePlatformSdk UserDefault
        {
            get
            {
                // No user-default Xcode installation means no default SDK, rather than an
                // exception.
                var installation = XcodeInstallation.Locator.UserDefault;
                return installation == null ? null : SystemDefaultFrom(installation);
            }
        }

        public XcodePlatformSdk SystemDefaultFrom(XcodeInstallation installation)
        {
            // For iPhoneSimulator this yields "<search path>/iPhoneSimulator.sdk"; if that
            // directory is absent the result is null.
            var path = new NPath($"{installation.SdkSearchPathFor(HackedPlatformSdkIdentifier)}/{HackedPlatformSdkIdentifier}.sdk");
            if (!path.Exists()) return null;
            return SystemInstallationFromPath(path);
        }

        public XcodePlatformSdk PackagedDefaultFrom(XcodeInstallation installation, System.Version sdkVersion)
        {
            // Unlike SystemDefaultFrom, the directory is not checked for existence, the version
            // comes from the caller, and downloadability is inherited from the installation.
            var path = new NPath($"{installation.SdkSearchPathFor(HackedPlatformSdkIdentifier)}/{HackedPlatformSdkIdentifier}.sdk");
            return new XcodePlatformSdk(path, PlatformSdkIdentifier, sdkVersion, installation.IsDownloadable);
        }
        public XcodePlatformSdk SystemInstallationFromPath(NPath path)
        {
            var settingsPListPath = SettingsPListPathFor(path);
            if (!settingsPListPath.FileExists()) return null;
            
            try {
                // plutil writes the plist as JSON to standard output; output that is not valid
                // JSON is handled by the catch below and yields null.
                var dict = JObject.Parse(Shell.Execute("/usr/bin/plutil", $"-convert json -o - -- {settingsPListPath.InQuotes()}").StdOut);

                // A missing Version key or an unparsable value gives null; a value such as "17.0"
                // parses to version 17.0.
                if (!dict.TryGetValue("Version", out var version) ||
                    !System.Version.TryParse(version.ToString(), out var parsedVersion))
                    return null;
                 
                return new XcodePlatformSdk(path, PlatformSdkIdentifier, parsedVersion, false); // system sdks are never downloadable
            } catch (Newtonsoft.Json.JsonReaderException) {
                return null;
            }
        }

        /// <summary>
        /// The prefix match admits any directory beginning with the identifier. Entries that fail
        /// to parse are dropped, and sorting descending before DistinctBy keeps the highest-ordered
        /// SDK for each version.
        /// </summary>
        public IEnumerable<XcodePlatformSdk> ScanForSystemInstalledSdks(XcodeInstallation installation) =>
            installation.SdkSearchPathFor(HackedPlatformSdkIdentifier)
                .DirectoriesIfExists("*.sdk")
                .Where(p => p.FileName.StartsWith(HackedPlatformSdkIdentifier.ToString()))
                .Select(SystemInstallationFromPath)
                .Where(sdk => sdk is not null)
                .OrderByDescending(sdk => sdk)
                .DistinctBy(sdk => sdk.Version);

        protected override IEnumerable<XcodePlatformSdk> ScanForSystemInstalledSdks() =>
            XcodeInstallation.Locator.SystemInstalledSdks.SelectMany(ScanForSystemInstalledSdks);

        static NPath SettingsPListPathFor(NPath path)
        {
            return new NPath($"{path}/SDKSettings.plist");
        }
    }
}
