using Bee.Core;
using Bee.Toolchain.Xcode;

namespace Bee.NativeProgramSupport
{
    public static class VisionOSNativeProgramExtensions
    {
        /// <summary>
        /// Compiler settings for VisionOSPlatform.
        /// </summary>
        /// <returns>Compiler specific typed settings class to be able to access the settings are visionos platform.</returns>
        public static ICustomizationFor<XcodeClangCompilerSettings> CompilerSettingsForVisionOS(this NativeProgram nativeProgram)
        {
            // The filter matches on platform only, so device and simulator toolchains both receive
            // these settings.
            return nativeProgram.TypedCompilerCustomizationsFor<XcodeClangCompilerSettings>(c => c.ToolChain.Platform is VisionOSPlatform);
        }

        /// <summary>
        /// Provide various settings for the Xcode dynamic linker. e.g. passing arguments.
        /// </summary>
        /// <returns> Typed settings class to be able to access the custom linker settings.</returns>
        public static ICustomizationFor<XcodeDynamicLinker> DynamicLinkerSettingsForVisionOS(this NativeProgram nativeProgram)
        {
            // The filter matches on platform only, so device and simulator builds alike get these
            // dynamic linker settings.
            return nativeProgram.TypedLinkerCustomizationsFor<XcodeDynamicLinker>(c => c.ToolChain.Platform is VisionOSPlatform);
        }
    }
}
