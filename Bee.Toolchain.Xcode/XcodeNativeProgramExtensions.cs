/*
 * Extension methods that return a NativeProgram's customization hooks typed for the Xcode clang
 * compiler settings and for the Xcode dynamic linker, by forwarding to the program's generic typed
 * lookups.
 */
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.Xcode
{
    public static class XcodeNativeProgramExtensions
    {
        public static ICustomizationFor<XcodeClangCompilerSettings> CompilerSettingsForXcode(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedCompilerCustomizationsFor<XcodeClangCompilerSettings>();
        }

        public static ICustomizationFor<XcodeDynamicLinker> DynamicLinkerSettingsForXcode(this NativeProgram nativeProgram)
        {
            return nativeProgram.TypedLinkerCustomizationsFor<XcodeDynamicLinker>();
        }
    }
}
