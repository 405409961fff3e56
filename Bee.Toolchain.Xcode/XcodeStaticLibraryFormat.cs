/*
 * Gives static libraries the "a" extension and a static linker bound to the owning toolchain.
 */
using Bee.Core;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.Xcode
{
    public class XcodeStaticLibraryFormat : NativeProgramFormat
    {
        public override string Extension { get; } = "a";

        protected internal
            XcodeStaticLibraryFormat(XcodeToolchain toolchain) : base(new XcodeStaticLinker(toolchain)) { }
    }
}
