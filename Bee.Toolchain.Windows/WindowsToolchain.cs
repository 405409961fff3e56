/*
 * Builds the desktop Windows toolchain on the Visual Studio one. It sets the Windows executable,
 * DLL and folder app formats, makes a new compiler each time CppCompiler is read, and defaults the
 * minimum OS to Windows 7.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio;

namespace Bee.Toolchain.Windows
{
    public sealed class WindowsToolchain : VisualStudioToolchain
    {
        public override string LegacyPlatformIdentifier
        {
            get
            {
                // x86 and x64 give "win" plus the bit count, e.g. win64 for 64 bits; other
                // architectures append their DisplayName, e.g. win_arm64.
                if (Architecture is x86Architecture || Architecture is x64Architecture)
                    return $"win{Architecture.Bits}";
                return "win_" + Architecture.DisplayName;
            }
        }

        public override CLikeCompiler CppCompiler => new WindowsCompiler(ActionName, Architecture, Platform, Sdk, MinOSVersion);

        public WindowsToolchain(WindowsSdk sdk, in TargetWindowsVersion minOSVersion) : base(sdk, minOSVersion)
        {
            ExecutableFormat = new WindowsExecutableFormat(this);
            DynamicLibraryFormat = new WindowsDynamicLibraryFormat(this);
            AppPackageFormat = new FolderWithExecutableAppPackageFormat();
        }

        public WindowsToolchain(WindowsSdk sdk) : this(sdk, TargetWindowsVersion.Windows7)
        {
        }
    }
}
