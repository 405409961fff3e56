/*
 * Assembles Arm assembly on Windows in two stages. The input is first run through the MSVC C++
 * compiler's preprocessor into a separate file, and that file is then passed to the base assembler
 * setup. The assembler's command line is built from that preprocessed file.
 */
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio
{
    class VisualStudioArmAsmCompiler : AssemblerBase
    {
        public override string[] SupportedExtensions { get; } = { "asm", "s" };
        public override string ObjectExtension { get; } = "obj";

        /// <summary>
        /// Supplies the cl command, the SDK path and the environment used for the preprocessing
        /// step.
        /// </summary>
        private readonly CLikeCompiler _compilerForPreprocess;

        public VisualStudioArmAsmCompiler(NPath armAsmPath, string actionNameSuffix,
            Architecture targetArchitecture, Sdk sdk, CLikeCompiler compilerForPreprocess
            ) :
            base(armAsmPath, actionNameSuffix, targetArchitecture, sdk)
        {
            _compilerForPreprocess = compilerForPreprocess;
        }

        protected override IEnumerable<string> CommandLineArgumentsFor(NPath objectFile,
            AssemblerObjectFileProductionInstructions instructions)
        {
            // Include paths are resolved against the file system, and each becomes its own -I
            // argument in native slash form.
            foreach (var include in instructions.IncludePaths.ResolveWithFileSystem())
                yield return $"-I{include.InQuotes(SlashMode.Native)}";

            // This is the preprocessed file, because ObjectProduceInstructionsFor passes that file
            // to the base class as the input.
            yield return instructions.InputFile.InQuotesResolved(SlashMode.Native);
            yield return "-o";
            yield return objectFile.InQuotes(SlashMode.Native);
        }

        public override ObjectFileProductionInstructions ObjectProduceInstructionsFor(
            NativeProgram nativeProgram,
            NativeProgramConfiguration config,
            ArtifactLocationPolicy artifactLocationPolicy,
            NPath inputFile,
            NPath[] allIncludes,
            string[] allDefines
        )
        {
            // The output path comes from the object-file location policy with its own suffix, so
            // it sits beside the object file for the same input.
            var preprocessedOutput = artifactLocationPolicy.ForObjectFile(inputFile, ".s.preprocessed");

            // /P makes cl write preprocessor output to the file named by /Fi instead of compiling.
            // Listing the compiler path as an input reruns this step when the compiler changes.
            Backend.Current.AddShellCommandAction(new ShellCommandArgs()
            {
                Name = "Preprocess_Arm64Asm",
                DisplayName = $"Preprocessing Arm64 Assembly: {inputFile}",
                Outputs = { preprocessedOutput },
                Inputs = { inputFile, _compilerForPreprocess.Sdk.CppCompilerPath },
                Command = _compilerForPreprocess.CppCompilerCommand,
                Arguments =
                {
                    inputFile.InQuotes(SlashMode.Native),
                    "/P",
                    "/nologo",
                    $"/Fi{preprocessedOutput.InQuotes(SlashMode.Native)}",
                    "/I.",
                    allIncludes.Select(i => $"/I{i.InQuotes(SlashMode.Native)}"),
                    allDefines.Select(d => $"/D{d}")
                },
                EnvironmentVariables = { EnvironmentVariables },
                EnvironmentVariablesWhichDontAffectOutputs = { EnvironmentVariablesWhichDontAffectOutputs },
            });
            
            // Hands over the preprocessed file in place of the original source, so the assembler
            // never sees raw #include or #define lines.
            return base.ObjectProduceInstructionsFor(nativeProgram, config, artifactLocationPolicy,
                preprocessedOutput, allIncludes, allDefines);
        }
    }
}
