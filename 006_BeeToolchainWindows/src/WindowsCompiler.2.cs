using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio;

namespace Bee.Toolchain.Windows
{
    public sealed class WindowsCompiler : MsvcCompiler
    {
        public WindowsCompiler(string actionNameSuffix, Architecture targetArchitecture, Platform targetPlatform, VisualStudioSdk sdk, TargetWindowsVersion minOSVersion)
            : base (actionNameSuffix, targetArchitecture, targetPlatform, sdk, minOSVersion)
        {
            // Desktop builds link the static multithreaded runtime and define the desktop API
            // family, so headers expose desktop-only APIs.
            DefaultSettings = new MsvcCompilerSettings()
                .WithCompilerRuntimeLibrary(CompilerRuntimeLibrary.MultiThreaded)
                .WithDefines(new []{"WINAPI_FAMILY=WINAPI_FAMILY_DESKTOP_APP"});
        }
    }
}
