using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.EmbeddedLinux;
using NiceIO;

/// <summary>
/// Provides customization knobs that control the behavior of the EmbeddedLinux platform in Bee
/// </summary>
public static class EmbeddedLinuxNativeProgramExtensions
{
    /// <summary>
    /// Provides access customization knobs that control the compiler invocation for this program
    /// </summary>
    public static ICustomizationFor<EmbeddedLinuxCompilerSettings> CompilerSettingsForEmbeddedLinux(this NativeProgram nativeProgram)
    {
        // Unlike the linker accessor below, this passes no configuration filter.
        return CLikeCompiler.TypedCompilerCustomizationsFor<EmbeddedLinuxCompilerSettings>(nativeProgram, null);
    }

    /// <summary>
    /// Provides access customization knobs that control types of linkers used by bee
    /// </summary>
    public static ICustomizationFor<EmbeddedLinuxDynamicLinker> DynamicLinkerSettingsForEmbeddedLinux(this NativeProgram nativeProgram)
    {
        // These linker customizations apply only to configurations whose toolchain targets
        // EmbeddedLinuxPlatform.
        return ObjectFileLinker.TypedLinkerCustomizationsFor<EmbeddedLinuxDynamicLinker>(nativeProgram, c => c.ToolChain.Platform is EmbeddedLinuxPlatform);
    }
}
