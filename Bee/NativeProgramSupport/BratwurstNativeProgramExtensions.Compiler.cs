/*
 * Extension method that gives a NativeProgram's typed Xcode clang compiler customizations, applied
 * only where the toolchain's platform is BratwurstPlatform.
 */
namespace Bee.NativeProgramSupport
{
    public static partial class BratwurstNativeProgramExtensions
    {
        public static ICustomizationFor<Bee.Toolchain.Xcode.XcodeClangCompilerSettings> CompilerSettingsForBratwurst(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedCompilerCustomizationsFor<Bee.Toolchain.Xcode.XcodeClangCompilerSettings>(c => c.ToolChain.Platform is Core.BratwurstPlatform);
        }
    }
}
