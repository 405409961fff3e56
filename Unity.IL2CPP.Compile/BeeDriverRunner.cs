/*
 * Runs a Bee build whose build program executes inside this process while a platform-specific
 * bee_backend executable runs as a separate process. ExecuteIl2Cpp assembles the request and
 * blocks until the build finishes. It then echoes IL2CPP node output, enforces the testing option
 * that forbids C++ compilation, and merges the build's profiler trace into the caller's profiler.
 * BackendProgram describes how to launch the backend, including the executable path, arguments and
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bee.BeeDriver;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.IL2CPP.Api;
using Unity.TinyProfiler;

namespace Unity.IL2CPP.Compile
{
    public static class BeeDriverRunner
    {
        public static BeeDriverResult ExecuteIl2Cpp(TinyProfiler2 tinyProfiler, Il2CppCommandLineArguments il2CppCommandLineArguments, NPath buildStateDir, out string dagFileJson, IL2CPPExeBuildProgramData dataForBuildProgram)
        {
            // The build program is BuildProgram.Main called as a delegate, so graph generation
            // shares this process instead of spawning another executable.
            var buildProgram = new InProcessBuildProgram(StdOutMode.Raw, BuildProgram.Main);
            // The backend thread count comes from the compilation request's BeeJobs value.
            var backendProgram = BackendProgram(StdOutMode.CaptureStdOutPrintStdErr, il2CppCommandLineArguments.CompilationRequest.BeeJobs);
            var buildRequest = new BuildRequest()
            {
                BuildProgram = buildProgram,
                BackendProgram = backendProgram,
                BuildStateDirectory = buildStateDir,
                ProjectRoot = NPath.CurrentDirectory,
                ContinueBuildingAfterFirstFailure = true,
            };
            buildRequest.ProfilerMode = il2CppCommandLineArguments.SettingsForConversionAndCompilation.ProfilerReport ? ProfilerMode.SaveJson : ProfilerMode.Off;
            buildRequest.DagName = "bee";
            buildRequest.DeferDagVerification = false;
            buildRequest.Target = "FinalProgram";
            // The build program gets its input through this callback, which returns the same data
            // object the caller passed in.
            buildRequest.DataForBuildProgram.Add(() => { return dataForBuildProgram; });

            // Blocks synchronously on the asynchronous build, so this method returns only after
            // the whole build, including failures, has completed.
            var result = global::Bee.BeeDriver.BeeDriver.BuildAsync(buildRequest).TaskObject.GetAwaiter().GetResult();
            dagFileJson = result.DagJsonFile;

            // Only nodes whose annotation starts with "IL2CPP" have their output echoed, and it is
            // echoed whether or not the build succeeded.
            foreach (var msg in result.NodeFinishedMessages.Where(n => n.Node.Annotation.StartsWith("IL2CPP")))
                ConsoleOutput.Always.WriteLine(msg.Output);

            if (il2CppCommandLineArguments.ConversionRequest.Settings.TestingOption.HasFlag(TestingOptions.BlockCppCompiling))
            {
                // Every finished node that is not a CopyFiles node counts as compilation work. If
                // only CopyFiles nodes ran, the check passes; any other node makes it throw with
                // the list of annotations.
                var compiledCppFiles = result.NodeFinishedMessages.Where(n => !n.Node.Annotation.StartsWith("CopyFiles")).ToArray();
                if (compiledCppFiles.Any())
                {
                    throw new CompileFailedException("Compilation has been blocked for testing purposes.   The following files needed to be compiled\n" + string.Join("\n", compiledCppFiles.Select(r => r.Node.Annotation)));
                }
            }

            // Waits for the profile output task. A null report means nothing is merged into the
            // profiler.
            var profileReport = result.ProfileOutputWritingTask.GetAwaiter().GetResult();
            if (profileReport != null)
                tinyProfiler.AddExternalTraceEventsFile(profileReport);

            return result;
        }

        /// <summary>
        /// Builds the launch description for the bee_backend executable that ships beside this
        /// assembly, under AppContext.BaseDirectory.
        /// </summary>
        public static SystemProcessRunnableProgram BackendProgram(StdOutMode stdOutMode, int threads)
        {
            NPath beeBackendDir = new NPath(AppContext.BaseDirectory);
            var exeExtension = PlatformUtils.Pick(".exe", "", "");
            // On Linux the architecture is fixed to x64; elsewhere it is the lowercased process
            // architecture. On a Windows x64 process the path becomes
            // bee_backend/win-x64/bee_backend.exe.
            var arch = PlatformUtils.Pick(RuntimeInformation.ProcessArchitecture.ToString().ToLower(), RuntimeInformation.ProcessArchitecture.ToString().ToLower(), "x64");
            var beeBackend = beeBackendDir.Combine($"bee_backend/{PlatformUtils.Pick("win", "mac", "linux")}-{arch}/bee_backend{exeExtension}");

            Dictionary<string, string> environmentVariables = new Dictionary<string, string>();
            // Passed only to the backend process; the value "unixepoch" is set for the
            // CHROMETRACE_TIMEOFFSET variable.
            environmentVariables["CHROMETRACE_TIMEOFFSET"] = "unixepoch";

            var backEndArguments = new List<string> { "--verbose" };

            // --threads is added only when BEE_BUILD_THREADS is unset or empty in this process's
            // environment, so a non-empty variable suppresses the caller's thread count.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BEE_BUILD_THREADS")))
                backEndArguments.Add($"--threads={threads}");

            return new SystemProcessRunnableProgram(beeBackend, backEndArguments.ToArray(), environmentVariables, stdOutMode);
        }
    }
}
