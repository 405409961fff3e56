using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Toolchain.VisualStudio.MsvcVersions;

namespace Bee.Toolchain.VisualStudio
{
    /// <summary>
    /// Static librarian for MSVC that also tracks the PDB files its object files wrote into, so the
    /// cached library and its symbols stay in step.
    /// </summary>
    public record MsvcStaticLinker : StaticLinker
    {
        private readonly CachingMode _cachingMode;

        public MsvcStaticLinker(ToolChain toolChain) : base(toolChain)
        {
        }

        protected override CachingMode CachingMode => _cachingMode;

        protected override string ResponseFileSeparator => "\n";

        protected override Encoding ResponseFileEncoding => Encoding.UTF8;

        /// <summary>
        /// Names of resources shared with other MSVC actions; the PDB server resource comes from
        /// the Visual Studio SDK this toolchain was built with.
        /// </summary>
        protected override string[] SharedResources => new[]
        {
            ((VisualStudioSdk)Toolchain.Sdk).MsPdbSrvResourceName,
            MsvcInstallation.VCTip.Instance.Name
        };

        protected override IEnumerable<string> CommandLineFlagsForLibrary(PrecompiledLibrary library, CodeGen codegen)
        {
            // Library arguments are emitted only when bundling is on and the library is static;
            // any other library adds nothing to the command line.
            if (BundleStaticLibraryDependencies && library.Static)
                yield return library.InQuotesResolved();
        }

        protected override IEnumerable<string> CommandLineFlagsFor(NPath destination, CodeGen codegen,
            IEnumerable<NPath> objectFiles)
        {
            yield return "/nologo";
            // Each object path is quoted so that paths containing spaces survive in the response
            // file.
            foreach (var objectFile in objectFiles)
                yield return objectFile.InQuotes();
            yield return $"/OUT:{destination.InQuotes()}";
        }

        public override BuiltNativeProgram CombineObjectFiles(NPath destination, CodeGen codegen, IEnumerable<ICompilerObject> objectFiles,
            IEnumerable<PrecompiledLibrary> allLibraries, bool nativeProgramSupportsLeafInputCaching)
        {
            // Cast throws InvalidCastException if any object is not an ObjectFile.
            var objFiles = objectFiles.Cast<ObjectFile>().ToArray();
            // Groups object paths by the PDB they write into. Objects without a symbol file are
            // left out, and objects that share a PDB fall under one key.
            var collectedPdbs = objFiles.Where(o => o.SymbolFile != null).ToLookup(o => o.SymbolFile, o => o.Path);
            // Caching the resulting exe file we expect (delete_file=true and expectedOutputs=destination) will also Cache/Restore the pdb file.  
            //The issue is when the ObjectFiles list is different, we will copy back an outdated pdb. So we need to update allLib.pdb if there are .obj newer.
            //Create one action per pdb in symbolFiles so we don't get stuff left over from a previous build.
            foreach (var lookup in collectedPdbs)
            {
                // The echo command does nothing itself. What matters is the output: it is deleted
                // before running when any of its objects changed, and the cacher ignores it. Any
                // output text is accepted.
                Backend.Current.AddShellCommandAction(new ShellCommandArgs()
                {
                    Name = "PdbDependencyFix",
                    Outputs = { { lookup.Key, OutputFlags.CacherIgnoresFile | OutputFlags.DeleteBeforeRunning } },
                    Inputs = { lookup },
                    Command = "echo",
                    AllowedOutputSubstrings = { ".*" }
                });
            }
            NPath[] symbolFiles = collectedPdbs.Select(l => l.Key).ToArray();
            var builtNativeProgram = base.CombineObjectFiles(destination, codegen, objFiles, allLibraries, nativeProgramSupportsLeafInputCaching);
            // 'with' builds a new record holding the extra PDBs, leaving the base result
            // untouched.
            builtNativeProgram = builtNativeProgram with { Symbols = builtNativeProgram.Symbols.Append(symbolFiles) };
            // Ties the library to its PDBs so the fix actions run before the library counts as
            // built.
            Backend.Current.AddDependency(builtNativeProgram.Path, symbolFiles);
            return builtNativeProgram;
        }
    }
}
