/*
 * On Windows hosts, this yields a toolchain from the user's default or latest x64 SDK; other hosts
 * get null.
 */
using Bee.NativeProgramSupport;
using Bee.Tools;

namespace Bee.Toolchain.Windows;

public class WindowsToolChainForHostProvider : ToolChainForHostProvider
{
    public override ToolChain Provide()
    {
        if (!HostPlatform.IsWindows)
            return null;

        return new WindowsToolchain(WindowsSdk.Locatorx64.UserDefaultOrLatest);
    }
}
