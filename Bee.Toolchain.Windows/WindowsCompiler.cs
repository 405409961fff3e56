/*
 * Supplies the MSVC compiler for desktop Windows targets. It passes the architecture, platform,
 * SDK and minimum OS version to the MSVC base, then replaces the default settings.
 */
using Bee.Toolchain.VisualStudio;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Core;

namespace Bee.Toolchain.Windows
{
    public sealed class WindowsCompiler : MsvcCompiler
    {
        public WindowsCompiler(string actionNameSuffix, Architecture targetArchitecture, Platform targetPlatform, VisualStudioSdk sdk, TargetWindowsVersion minOSVersion)
            : base(actionNameSuffix, targetArchitecture, targetPlatform, sdk, ref minOSVersion)
        {
            // The defaults link the multithreaded DLL C runtime and define the desktop WINAPI
            // family.
            DefaultSettings = new MsvcCompilerSettings()
                .WithCompilerRuntimeLibrary(CompilerRuntimeLibrary.MultiThreadedDLL)
                .WithDefines("WINAPI_FAMILY=WINAPI_FAMILY_DESKTOP_APP");
        }
    }
}
