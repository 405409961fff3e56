using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio;
using Bee.Core;

namespace Bee.Toolchain.Windows
{
    public sealed class WindowsToolchain : VisualStudioToolchain
    {
        public override string LegacyPlatformIdentifier
        {
            get
            {
                // x86 and x64 yield names built from their bit width; any other architecture falls
                // back to "win_" plus its display name.
                if (Architecture is x86Architecture x86)
                    return $"win{x86.Bits}";
                if (Architecture is x64Architecture x64)
                    return $"win{x64.Bits}";
                return $"win_{Architecture.DisplayName}";
            }
        }

        /// <summary>
        /// A new compiler is built on each access, so settings changed on one instance do not carry
        /// over.
        /// </summary>
        public override CLikeCompiler CppCompiler => new WindowsCompiler(ActionName, Architecture, Platform, Sdk, MinOSVersion);

        public WindowsToolchain(WindowsSdk sdk, in TargetWindowsVersion minOSVersion) : base(sdk, minOSVersion)
        {
            ExecutableFormat = new WindowsExecutableFormat(this);
            DynamicLibraryFormat = new WindowsDynamicLibraryFormat(this);
            AppPackageFormat = new FolderWithExecutableAppPackageFormat();
        }

        /// <summary>
        /// Without an explicit minimum, Windows 7 is targeted.
        /// </summary>
        public WindowsToolchain(WindowsSdk sdk) : this(sdk, TargetWindowsVersion.Windows7)
        {
        }
    }
}
