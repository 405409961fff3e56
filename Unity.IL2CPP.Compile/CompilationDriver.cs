/*
 * Drives a single IL2CPP build. It picks the build program mode from the conversion and
 * compilation flags and prepares a buildstate directory under the cache directory, clearing it
 * first on a forced rebuild. It then packs paths and requests into the build program's input data.
 * The build runs through BeeDriverRunner inside a profiler section, and its result is printed and
 * turned into a CompileFailedException when unsuccessful.
 */
using System;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace Unity.IL2CPP.Compile
{
    public static class CompilationDriver
    {
        public static void Run(Unity.TinyProfiler.TinyProfiler2 tinyProfiler, Il2CppCommandLineArguments il2CppCommandLineArguments, string il2CppInvocationString, string directoryHoldingIl2Cpp, string distributionDirectory)
        {
            var modeForBuildProgram = DetermineModeForBuildProgram(il2CppCommandLineArguments);
            var buildStateDir = il2CppCommandLineArguments.SettingsForConversionAndCompilation.Cachedirectory?.ToNPath().Combine("buildstate");
            // A null Cachedirectory makes buildStateDir null, which triggers the
            // ArgumentException; otherwise the absolute directory is created if it does not exist.
            var buildStateDirectory = buildStateDir?.MakeAbsolute().EnsureDirectoryExists() ?? throw new ArgumentException("Cachedirectory needs to be set");
            string dagFileJson;
            global::Bee.BeeDriver.BeeDriverResult result;
            using (tinyProfiler.Section("BeeDriverRunner.ExecuteIl2Cpp"))
            {
                // A forced rebuild empties the build state before running, so Bee has no earlier
                // state and reruns all of its work.
                if (il2CppCommandLineArguments.CompilationRequest.Forcerebuild)
                {
                    if (buildStateDirectory.DirectoryExists())
                        buildStateDirectory.DeleteContents(DeleteMode.Soft);
                }
                if (il2CppCommandLineArguments.CompileCpp)
                {
                    // The output extension is taken from the output path without its dot, e.g.
                    // "out/Game.dll" gives "dll". This runs before the request object is handed to
                    // the build program.
                    il2CppCommandLineArguments.CompilationRequest.Settings.OutputFileExtension = il2CppCommandLineArguments.CompilationRequest.Outputpath.ToNPath().ExtensionWithDot.TrimStart('.');
                }

                var environmentData = new EnvironmentData()
                {
                    Il2CppDistributionDirectory = distributionDirectory,
                    BaselibDirectory = il2CppCommandLineArguments.CompilationRequest.BaselibDirectory,
                    Il2CppDepsDirectory = Common.CommonPaths.Il2CppDependenciesAvailable ? Common.CommonPaths.Il2CppDependencies : null,
                    DirectoryHoldingIL2CPP = directoryHoldingIl2Cpp,
                    Il2CppInvocationString = il2CppInvocationString,
                    BuildLogicAssemblyPath = il2CppCommandLineArguments.CompilationRequest.Plugin
                };

                var dataForBuildProgram = new IL2CPPExeBuildProgramData()
                {
                    Mode = modeForBuildProgram,
                    EnvironmentData = environmentData,
                    ConversionRequest = il2CppCommandLineArguments.ConversionRequest,
                    CompilationRequest = il2CppCommandLineArguments.CompilationRequest,
                    SettingsForConversionAndCompilation = il2CppCommandLineArguments.SettingsForConversionAndCompilation
                };

                result = BeeDriverRunner.ExecuteIl2Cpp(tinyProfiler, il2CppCommandLineArguments, buildStateDir, out dagFileJson, dataForBuildProgram);
            }
            // The result is printed before the success check, so failed builds still report it.
            Common.ConsoleOutput.Info.WriteLine(result.ToString());
            if (!result.Success)
            {
                throw new CompileFailedException(result.ToString());
            }
        }

        /// <summary>
        /// For !CompileCpp, ConvertToCpp gives GenerateCppOnly and no conversion throws. With
        /// CompileCpp, having both ConvertToCpp and ConvertInGraph gives GenerateCppAndCompile, and
        /// any other combination gives ConvertAndCompile.
        /// </summary>
        private static Mode DetermineModeForBuildProgram(Il2CppCommandLineArguments il2CppCommandLineArguments)
        {
            if (il2CppCommandLineArguments.ConvertToCpp && !il2CppCommandLineArguments.CompileCpp)
            {
                return Mode.GenerateCppOnly;
            }
            else if (!il2CppCommandLineArguments.CompileCpp)
            {
                throw new InvalidOperationException("CompileCpp should always be true from here on");
            }
            else if (il2CppCommandLineArguments.ConvertToCpp && il2CppCommandLineArguments.ConvertInGraph)
            {
                return Mode.GenerateCppAndCompile;
            }
            else
            {
                return Mode.ConvertAndCompile;
            }
        }
    }
}
