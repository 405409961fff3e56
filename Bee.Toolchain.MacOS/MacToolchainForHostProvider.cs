using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.Toolchain.Xcode;

#nullable enable

namespace Bee.Toolchain.MacOS
{
    public class MacToolchainForHostProvider : ToolChainForHostProvider
    {
        public override ToolChain? Provide()
        {
            // On a non-macOS host this returns null before any SDK lookup is attempted.
            if (!HostPlatform.IsOSX)
                return null;

            // The x64 locator's UserDefaultOrLatest SDK is the one the returned MacToolchain is
            // built with.
            var sdk = MacSdk.Locatorx64.UserDefaultOrLatest;
            return new MacToolchain(sdk);
        }
    }
}
