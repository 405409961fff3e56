/*
 * Configures NASM for Windows builds, choosing the Win object format and prefixing symbol names
 * with an underscore only on 32-bit targets.
 */
using Bee.Core;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio
{
    public class VisualStudioNasmCompiler : NasmCompiler
    {
        public VisualStudioNasmCompiler(string actionNameSuffix, Architecture targetArchitecture, Sdk sdk) :
            base(actionNameSuffix, targetArchitecture, sdk, ObjectFormatType.Win)
        {
        }

        /// <summary>
        /// 32-bit targets get the prefix, and 64-bit targets do not.
        /// </summary>
        protected override bool RequiresUnderscorePrefix => TargetArchitecture.Bits == 32;
    }
}
