/*
 * Carries what a resource compile step needs, the input file, the compiler and a set of include
 * directories, and hands the action setup back to that same compiler when an object file is
 * requested.
 */
using NiceIO;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio
{
    record ResourceCompileInstructions : ObjectFileProductionInstructions
    {
        private readonly ResourceCompiler _resourceCompiler;
        private readonly NPath[] _includeDirs;

        private ResourceCompiler ResourceCompiler => _resourceCompiler;
        public NPath[] IncludeDirs => _includeDirs;

        public ResourceCompileInstructions(NPath inputFile, ResourceCompiler resourceCompiler, ArtifactLocationPolicy artifactLocationPolicy, NPath[] includeDirs) : base(inputFile, resourceCompiler, artifactLocationPolicy) {
            _resourceCompiler = resourceCompiler;
            _includeDirs = includeDirs;
        }

        /// <summary>
        /// The compiler reads IncludeDirs and the input from this instance, so the include list
        /// must be set before this runs.
        /// </summary>
        public override void AddActionFor(NPath objectFile, string programName) => ResourceCompiler.SetupInvocation(objectFile, this, programName);
    }
}
