/*
 * Extension methods on NativeProgram that return its compiler and dynamic-linker customizations
 * typed to the MSVC settings classes, by delegating to the generic typed-customization lookups.
 */
using NiceIO;


namespace Bee.NativeProgramSupport
{
    public static class MsvcNativeProgramExtensions
    {
        public static ICustomizationFor<Toolchain.VisualStudio.MsvcCompilerSettings> CompilerSettingsForMsvc(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedCompilerCustomizationsFor<Toolchain.VisualStudio.MsvcCompilerSettings>();
        }

        public static ICustomizationFor<Toolchain.VisualStudio.MsvcDynamicLinker> DynamicLinkerSettingsForMsvc(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedLinkerCustomizationsFor<Toolchain.VisualStudio.MsvcDynamicLinker>();
        }

    }
}
