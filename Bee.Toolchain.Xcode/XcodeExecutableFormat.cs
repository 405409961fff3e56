/*
 * Output formats for Xcode builds, each pairing a file extension with a linker bound to the owning
 * toolchain. Executables and loadable bundles use the dynamic linker in different modes, and
 * dynamic libraries do as well.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public class XcodeExecutableFormat : NativeProgramFormat
    {
        /// <summary>
        /// An empty extension means executables are written without any suffix.
        /// </summary>
        public override string Extension { get; } = string.Empty;

        /// <summary>
        /// Only the toolchain's own assembly or subclasses can create formats, and XcodeToolchain
        /// creates one of each per instance.
        /// </summary>
        protected internal
            XcodeExecutableFormat(XcodeToolchain toolchain) : base(new XcodeDynamicLinker(toolchain)) { }
    }

    public class XcodeDynamicLibraryFormat : NativeProgramFormat
    {
        public override string Extension { get; } = "dylib";

        protected internal
            XcodeDynamicLibraryFormat(XcodeToolchain toolchain) :
                base(new XcodeDynamicLinker(toolchain).AsDynamicLibrary()) { }
    }

    public class XcodeLoadableBundleFormat : NativeProgramFormat
    {
        public override string Extension { get; } = "bundle";

        protected internal
            XcodeLoadableBundleFormat(XcodeToolchain toolchain) :
                base(new XcodeDynamicLinker(toolchain).AsLoadableBundle()) { }
    }
}
