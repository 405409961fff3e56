/*
 * Describes the outputs of an MSBuild publish step, wraps a self-contained program as a
 * deployable, and works out which input files an MSBuild-built program depends on. The default
 * publish provider turns extra file names into outputs under the publish directory and uses the
 * whole publish directory when no subdirectories are given, while the explicit provider uses only
 * what it is given. The manual resolver collects `.cs` files next to the project plus an optional
 * callback list. The task resolver schedules a shell action that runs the MSBuild target
 * `GenerateDependencyGraphForBee` to write a deps file, then reads that file if an earlier build
 * left it, expanding glob lines. Its results are cached per backend instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.DotNet;
using Bee.Tools;
using NiceIO;
using DotNetSdk = Bee.Core.DotNetSdk;

namespace Bee.CSharpSupport.Experimental
{
    public record MSBuildPublishOutputSpec(
        IEnumerable<Output> OutputFiles,
        IEnumerable<NPath> outputDirectories);

    public abstract record MSbuildPublishOutputSpecProviderBase
    {
        public abstract MSBuildPublishOutputSpec GetOutputForPublishDir(NPath publishDir);
    }

    // use this one for the normal dotnet publish flow
    public record DefaultMSBuildPublishOutputSpecProvider(IEnumerable<NPath> AdditionalOutputFiles = null,
        IEnumerable<NPath> AdditionalOutputDirectories = null) : MSbuildPublishOutputSpecProviderBase
    {
        public override MSBuildPublishOutputSpec GetOutputForPublishDir(NPath publishDir)
        {
            // Each extra file becomes a pristine output under the publish directory, so stale
            // files matching these outputs are discarded.
            var outputPaths = AdditionalOutputFiles == null
                ? Enumerable.Empty<Output>()
                : AdditionalOutputFiles.Select(f => new Output(publishDir.Combine(f),
                    flags: OutputFlags.DiscardExcessFilesMatchingAnyOutput | OutputFlags.Pristine));
            // With no extra directories the publish directory itself is the output directory;
            // given ["bin"] and publishDir "out" only "out/bin" is listed, not "out".
            IEnumerable<NPath> outputDirectories = AdditionalOutputDirectories != null
                ? AdditionalOutputDirectories.Select(d => publishDir.Combine(d))
                : new[] { publishDir };

            return new(outputPaths, outputDirectories);
        }
    }

    // use this one if you need to override the normal dotnet publish flow
    public record ExplicitMSBuildPublishOutputSpecProvider(
        IEnumerable<NPath> OutputFiles = null,
        IEnumerable<NPath> OutputDirectories = null) : MSbuildPublishOutputSpecProviderBase
    {
        public override MSBuildPublishOutputSpec GetOutputForPublishDir(NPath publishDir)
        {
            var outputPaths = OutputFiles == null
                ? Enumerable.Empty<Output>()
                : OutputFiles.Select(f => new Output(publishDir.Combine(f),
                    flags: OutputFlags.DiscardExcessFilesMatchingAnyOutput | OutputFlags.Pristine));
            // Unlike the default provider, null here gives no directories at all rather than
            // falling back to the publish directory.
            IEnumerable<NPath> outputDirectories = OutputDirectories == null
                ? Enumerable.Empty<NPath>()
                : OutputDirectories.Select(d => publishDir.Combine(d));

            return new (outputPaths, outputDirectories);
        }
    }

    public record SelfContainedDotnetProgram(
        DeployableFile Executable,
        DeployablesCollection<DeployableFile> Dependencies
        ) : Deployables<SelfContainedDotnetProgram>
    {
        /// <summary>
        /// The executable's path comes first, followed by every dependency file.
        /// </summary>
        public override IEnumerable<NPath> Files => Executable.Path.AsEnumerable().Concat(Dependencies.Files);

        protected override SelfContainedDotnetProgram DeployToInternal(NPath destinationDirectory, NPath destinationSubDirectory)
        {
            // The record copy keeps any other members and replaces both parts with their deployed
            // copies, so each lands under the same destination.
            return this with
            {
                Executable = Executable.DeployTo(destinationDirectory, destinationSubDirectory),
                Dependencies = Dependencies.DeployTo(destinationDirectory, destinationSubDirectory)
            };
        }
    }

    public class ManualMSBuildProgramDependencyResolver : IMSBuildProgramDependencyResolver
    {
        protected bool DependsOnDefaultSetOfCSFiles { get; }
        /// <summary>
        /// Invoked on every ResolveDependencies call, so its list is recomputed each time rather
        /// than captured once.
        /// </summary>
        protected Func<IEnumerable<NPath>> OtherDependencies { get; }

        public ManualMSBuildProgramDependencyResolver(bool dependsOnDefaultSetOfCSFiles = true,
            Func<IEnumerable<NPath>> otherDependencies = null)
        {
            DependsOnDefaultSetOfCSFiles = dependsOnDefaultSetOfCSFiles;
            OtherDependencies = otherDependencies;
        }
        
        public IEnumerable<NPath> ResolveDependencies(NPath programPath, string msbuildConfiguration, DotNetSdk sdk)
        {
            if (DependsOnDefaultSetOfCSFiles)
            {
                // `.cs` files under the project's own obj folder are left out of the set.
                var objDir = programPath.Parent.Combine("obj");
                // Searches recursively from the folder holding the project file.
                var defaultSetOfFiles = programPath.Parent.Files("*.cs", true)
                    .Where(f => !f.IsChildOf(objDir));
                return OtherDependencies == null
                    ? defaultSetOfFiles
                    : defaultSetOfFiles.Union(OtherDependencies());
            }
            return OtherDependencies != null ? OtherDependencies() : Enumerable.Empty<NPath>();
        }
    }

    public class MSBuildTaskProgramDependencyResolver : IMSBuildProgramDependencyResolver
    {
        private readonly IEnumerable<NPath> _additionalDependencies;
        
        /// <summary>
        /// Evaluated on each access, so it follows whichever backend is current.
        /// </summary>
        public static NPath MSBuildDependenciesDirectory =>
            Backend.Current.ArtifactsPath.Combine("MSBuild-Deps");
        
        public MSBuildTaskProgramDependencyResolver(IEnumerable<NPath> additionalDependencies = null)
        {
            _additionalDependencies = additionalDependencies;
        }

        /// <summary>
        /// Compared by reference below; when a different backend becomes current, the shared cache
        /// is emptied so results from another backend are not reused.
        /// </summary>
        private static Backend _knownBackend = null;
        public IEnumerable<NPath> ResolveDependencies(NPath programPath, string msbuildConfiguration, DotNetSdk sdk)
        {
            if (!ReferenceEquals(Backend.Current, _knownBackend))
            {
                _knownBackend = Backend.Current;
                _alreadySetupResults.Clear();
            }
            
            // Cache key uses the SDK's path, so two SDK objects with the same path share one
            // entry.
            var input = (programPath, msbuildConfiguration, sdk.Path);

            IEnumerable<NPath> result;
            if (_alreadySetupResults.TryGetValue(input, out var preComputed))
                result = preComputed;
            else
                // Stored as an array so later hits return a fixed list instead of re-running the
                // query over the deps file. Each resolver adds its own additional dependencies.
                result = _alreadySetupResults[input] = DoResolveDependencies(programPath, msbuildConfiguration, sdk).ToArray();

            // Extra dependencies are appended after the lookup and never stored, so resolvers
            // sharing a key each add their own.
            if (_additionalDependencies != null)
                result = result.Concat(_additionalDependencies);

            return result;
        }

        /// <summary>
        /// Static, so it is shared by all resolver instances.
        /// </summary>
        static Dictionary<(NPath, string, NPath), NPath[]>  _alreadySetupResults = new Dictionary<(NPath, string, NPath), NPath[]>();

        IEnumerable<NPath> DoResolveDependencies(NPath programPath, string msbuildConfiguration, DotNetSdk sdk)
        {
            var depsDir = DepsDirForConfigurationAndSdk(msbuildConfiguration, sdk);
            var depsFile = DepsFileForProjectConfigurationAndSdk(programPath, msbuildConfiguration, sdk);
            // Because of the cache, the action is registered once per program, configuration and
            // SDK path for each backend.
            ScheduleMsbuildDeps(programPath, msbuildConfiguration, sdk, depsDir, depsFile);

            // The deps file is written by the action just scheduled, so at this point it only
            // exists from an earlier build; on a first build the result is just the program and
            // the deps file.
            if (depsFile.Exists())
            {
                var lines = depsFile.ReadAllLines();
                var resultList = new List<NPath>();
                foreach (var f in lines)
                {
                    // Lines holding `*` are expanded against the file system now; a pattern with
                    // no matches adds nothing.
                    if (f.Contains("*"))
                    {
                        var expanded = Glob.Search(f).ToNPaths().ToList();
                        resultList.AddRange(expanded);
                    }
                    else
                    {
                        resultList.Add(f.ToNPath());
                    }
                }
                // The deps file and the program are added after the listed files, so changing
                // either also counts as a changed dependency.
                return resultList.Append(depsFile).Append(programPath);
            }
            return new[] { programPath, depsFile };
        }

        public static NPath DepsDirForConfigurationAndSdk(string configuration, DotNetSdk sdk)
        {
            // The directory name is a hash of configuration and SDK path, so all projects built
            // with the same pair share one directory.
            return MSBuildDependenciesDirectory.Combine(ComputeProjectConfigHash(configuration, sdk));
        }
        
        public static NPath DepsFileForProjectConfigurationAndSdk(NPath projectPath, string configuration, DotNetSdk sdk)
        {
            // For a project "Tool.csproj" this gives "Tool.depsforbee" inside that hashed
            // directory.
            return DepsDirForConfigurationAndSdk(configuration, sdk).Combine(projectPath.FileNameWithoutExtension + ".depsforbee");
        }

        private static void ScheduleMsbuildDeps(NPath programPath, string msbuildConfiguration,
            DotNetSdk sdk, NPath depsDir, NPath depsFile)
        {
            // Passes the configuration, the absolute deps directory, the current directory as
            // build root in native slashes, the target to run, and the project path last.
            var msbuildArgs = new List<string>
            {
                "-property:Configuration=" + msbuildConfiguration,
                $"-property:DepsForBeeDir={depsDir.MakeAbsolute()}",
                "-property:BuildRoot=" + NPath.CurrentDirectory.ToString(SlashMode.Native),
                "-target:GenerateDependencyGraphForBee",
                $"{programPath}"
            };
            // In debug mode a binary log is written beside the deps directory, named after it with
            // ".binlog" added.
            if (BeeEnvVar.IsDebugMode)
            {
                var binLogPath = $"{depsDir}.binlog".ToNPath();
                msbuildArgs.Add($"-binaryLogger:LogFile={binLogPath}");
            }

            var executeArgs = sdk.ExecuteArgsForVerb("msbuild", msbuildArgs.ToArray());
            
            
            // Inputs of the detection action are the project and the dotnet muxer, plus MSBuild
            // files from a previous deps file.
            var lookupDeps = new List<NPath>
            {
                programPath, // program does not depend on it's deps-file, as this is filled in by the build of the program.
                sdk.Muxer
            };
            // Only `.csproj`, `.props`, `.targets` and `.msbuild` entries become inputs, so
            // editing those reruns detection while editing source files does not; the program is
            // filtered out because it is already listed.
            if (depsFile.Exists())
                lookupDeps.AddRange(depsFile.ReadAllLines().Where(f => f.EndsWith(".csproj") || f.EndsWith(".props") || f.EndsWith(".targets") || f.EndsWith(".msbuild")).Select(f => f.ToNPath()).Where(f => f != programPath));

            // The deps file is the only declared output, it is marked pristine, and runs are
            // limited per configuration through a concurrency pool named after it.
            var depsForBeeSa = new ShellCommandArgs
            {
                Name = "DetectDependencyGraph",
                Command = executeArgs.Executable.InQuotesResolved(SlashMode.Native),
                Arguments = {executeArgs.Arguments},
                EnvironmentVariables = {executeArgs.EnvVars},
                Inputs = { lookupDeps },
                Outputs = {new Output{Path = depsFile, Flags = OutputFlags.Pristine | OutputFlags.DiscardExcessFilesMatchingAnyOutput}},
                SharedResources = {sdk.DotnetBuildServersResource.Name},
                ConcurrencyPools = { $"msbuild-deps-{msbuildConfiguration}" }
            };
            MSBuildProgram.UseMSBuildServerIfStable(depsForBeeSa);

            Backend.Current.AddShellCommandAction(depsForBeeSa);
            // Every output file placed in the deps directory is registered to be kept pristine as
            // well.
            Backend.Current.RegisterAllOutputFilesInDirectoryToKeepPristine(depsDir);
        }
        static string ComputeProjectConfigHash(string msbuildConfiguration, DotNetSdk sdk)
        {
            // The configuration is added first and the SDK path second, so the same pair always
            // yields the same directory name.
            var hash = new KnuthHash();
            hash.Add(msbuildConfiguration);
            hash.Add(sdk.Path);
            return hash.GetStringValue(5);
        }
    }
}
