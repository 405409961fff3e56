/*
 * Extends the LLVM dynamic linker for EmbeddedLinux so that a program can supply its own linker
 * script. WithLinkerScript returns a copy carrying the script path. Flag generation then appends
 * that path after the base linker flags.
 */
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;
using System.Collections.Generic;

namespace Bee.Toolchain.EmbeddedLinux
{
    public static class EmbeddedLinuxLinkerExtensions
    {
        public static T WithLinkerScript<T>(this T _this, NPath scriptPath) where T : EmbeddedLinuxDynamicLinker
        {
            // Casts to the base record to use `with`; the clone keeps the runtime type, so the
            // cast back to T holds.
            var t = (EmbeddedLinuxDynamicLinker)_this with { LinkerScript = scriptPath };
            return (T)t;
        }
    }

    public record EmbeddedLinuxDynamicLinker : LLVMDynamicLinker
    {
        public NPath LinkerScript { get; internal init; }

        public EmbeddedLinuxDynamicLinker(ToolChain toolchain) : base(toolchain, true) { }

        protected override IEnumerable<string> CommandLineFlagsFor(NPath target, CodeGen codegen, IEnumerable<NPath> inputFiles)
        {
            foreach (var f in base.CommandLineFlagsFor(target, codegen, inputFiles))
                yield return f;
            // Null means no script, and no -T flag is added; the flag is adjusted for passing
            // through the compiler frontend.
            if (LinkerScript != null)
                yield return AdjustLinkerFlagToCompilerFrontend($"-T,{LinkerScript}");
        }
    }
}
