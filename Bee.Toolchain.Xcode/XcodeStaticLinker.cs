/*
 * Builds the command line for static archives without using response files. Object files are
 * written one per line into a list file next to the destination, and that list is passed through
 * -filelist. The list is also reported as an input file, so a changed object set is seen as a
 * changed input.
 */
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public record XcodeStaticLinker : StaticLinker
    {
        protected override bool SupportsResponseFile => false;
        public XcodeStaticLinker(ToolChain toolChain) : base(toolChain) { }

        protected override IEnumerable<string> CommandLineFlagsForLibrary(PrecompiledLibrary library, CodeGen codegen)
        {
            // Static precompiled libraries are added to the archive only when bundling is enabled.
            // Dynamic libraries never produce a flag here.
            if (BundleStaticLibraryDependencies && library.Static)
                yield return $"{library.InQuotesResolved()}";
        }

        /// <summary>
        /// For example, out/libfoo.a gives out/libfoo.objectfiles.
        /// </summary>
        private static NPath ObjectFileListFor(NPath destination) => destination.ChangeExtension("objectfiles");

        /// <summary>
        /// Both InputFilesFor and CommandLineFlagsFor call this with the same destination, so they
        /// refer to the same list path.
        /// </summary>
        private NPath SetupObjectFileList(NPath destination, IEnumerable<NPath> objectFiles) => TextFile.Setup(
            ObjectFileListFor(destination), string.Join("\n", objectFiles));

        protected override IEnumerable<NPath> InputFilesFor(NPath destination, CodeGen codegen, IEnumerable<NPath> objectFiles, IEnumerable<PrecompiledLibrary> allLibraries) =>
            base.InputFilesFor(destination, codegen, objectFiles, allLibraries).Concat(
                new[] {SetupObjectFileList(destination, objectFiles)});

        protected override IEnumerable<string> CommandLineFlagsFor(NPath destination, CodeGen codegen, IEnumerable<NPath> objectFiles)
        {
            // ARMv7 and arm64 restrict the output to a single architecture. Other architectures
            // get no architecture flag.
            if (Toolchain.Architecture is ARMv7Architecture)
            {
                yield return "-arch_only";
                yield return "armv7";
            }

            if (Toolchain.Architecture is Arm64Architecture)
            {
                yield return "-arch_only";
                yield return "arm64";
            }

            yield return "-static";
            yield return $"-filelist {SetupObjectFileList(destination, objectFiles).InQuotes()}";
            yield return "-o";
            yield return $"{destination.InQuotes()}";
        }
    }
}
