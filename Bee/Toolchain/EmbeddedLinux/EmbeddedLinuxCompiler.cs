/*
 * Specialises the Clang compiler for EmbeddedLinux. It supplies default settings for every compile
 * and lists SDK files as extra inputs to each compile action.
 */
using System.Collections.Generic;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using Bee.Tools;
using NiceIO;
using static Bee.Toolchain.GNU.GccLikeCompilerSettingsExtensions;

namespace Bee.Toolchain.EmbeddedLinux
{
    public class EmbeddedLinuxCompiler : ClangCompiler
    {
        public EmbeddedLinuxCompiler(string actionNameSuffix, Core.Architecture targetArchitecture, Core.Platform targetPlatform, ClangSdk sdk) : base(actionNameSuffix, targetArchitecture, targetPlatform, sdk)
        {
            // These defaults give 64-bit file offsets even on 32-bit targets, position-independent
            // code and a strong stack protector, on top of the EmbeddedLinux define.
            DefaultSettings = new EmbeddedLinuxCompilerSettings()
                .WithDefines(new[]
                    {
                        "_FILE_OFFSET_BITS=64",
                        "EMBEDDED_LINUX",
                        "_LIBCPP_ENABLE_CXX17_REMOVED_BINDERS",
                    })
                .WithPositionIndependentCode(true)
                .WithStackProtector(StackProtector.StrongFunctions);
        }

        /// <summary>
        /// No setter exists and the constructor never assigns it, so it always reports false.
        /// </summary>
        public override bool SupportsDiagnosticAbsolutePaths { get; }
        /// <summary>
        /// Adds the C++ compiler binary and a path under the SDK sysroot to the inputs inherited
        /// from the base compiler, so the compile also depends on them.
        /// </summary>
        protected override IEnumerable<NPath> ExtraCompilerInputs => base.ExtraCompilerInputs.AppendExcludingNulls(Sdk.CppCompilerPath, Sdk.SysRoot.Combine("_bogus_path_"));
    }
}
