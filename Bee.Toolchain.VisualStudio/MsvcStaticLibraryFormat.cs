/*
 * Describes static libraries made by the MSVC static linker, which use the .lib extension.
 */
using Bee.Core;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio;

public class MsvcStaticLibraryFormat : NativeProgramFormat
{
    public override string Extension { get; } = "lib";

    public MsvcStaticLibraryFormat(ToolChain toolchain) : base(new MsvcStaticLinker(toolchain)) { }
}
