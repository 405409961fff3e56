/*
 * Extension method that gives a NativeProgram's typed Xcode dynamic linker customizations, applied
 * only where the toolchain's platform is BratwurstPlatform.
 */
namespace Bee.NativeProgramSupport
{
    public static partial class BratwurstNativeProgramExtensions
    {
        public static ICustomizationFor<Bee.Toolchain.Xcode.XcodeDynamicLinker> DynamicLinkerSettingsForBratwurst(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedLinkerCustomizationsFor<Bee.Toolchain.Xcode.XcodeDynamicLinker>(c => c.ToolChain.Platform is Core.BratwurstPlatform);
        }
    }
}
