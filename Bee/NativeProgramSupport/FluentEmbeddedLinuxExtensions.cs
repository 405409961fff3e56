/*
 * Adds the fluent steps for choosing an EmbeddedLinux SDK. EmbeddedLinux() starts a platform
 * chain, a GLibC step turns it into a FluentGLibCSdk carrying a glibc version, and an LLVM step
 * pairs that glibc version with a Clang version in a FluentLLVMSdk. The steps must be called in
 * that order, because each one extends the type the previous one returns.
 */
using Bee.Core;
using Bee.Toolchain.EmbeddedLinux;

namespace Bee.NativeProgramSupport
{
    public static class FluentEmbeddedLinuxExtensions
    {
        public static FluentPlatform<EmbeddedLinuxPlatform> EmbeddedLinux(this FluentPlatforms c)
        {
            return new FluentPlatform<EmbeddedLinuxPlatform>();
        }

        public static FluentGLibCSdk GLibC_2_17_20(this FluentPlatform<EmbeddedLinuxPlatform> c)
        {
            // The glibc version stored here is EmbeddedLinuxSdkProvider.GLibCVersion.
            return new FluentGLibCSdk(EmbeddedLinuxSdkProvider.GLibCVersion);
        }

        public static FluentLLVMSdk LLVM_9_0(this FluentGLibCSdk glibcSdk)
        {
            // Takes glibc from the preceding step and the Clang version from
            // EmbeddedLinuxSdkProvider.
            return new FluentLLVMSdk(glibcSdk.GLibCVersion, EmbeddedLinuxSdkProvider.ClangVersion);
        }

        public static FluentGLibCSdk GLibC_2_35(this FluentPlatform<EmbeddedLinuxPlatform> c)
        {
            return new FluentGLibCSdk(EmbeddedLinuxSdkProvider.GLibCVersion);
        }

        public static FluentLLVMSdk LLVM_15_0(this FluentGLibCSdk glibcSdk)
        {
            return new FluentLLVMSdk(glibcSdk.GLibCVersion, EmbeddedLinuxSdkProvider.ClangVersion);
        }
    }
}
