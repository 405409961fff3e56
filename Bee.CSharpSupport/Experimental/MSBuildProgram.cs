/*
 * Schedules backend shell-command actions that restore and publish an MSBuild project through the
 * dotnet SDK, and returns what the publish produces as deployables. A detection action runs a
 * custom MSBuild target that writes the project's intermediate directories to a file whose name
 * comes from a hash of the publish settings. If that file already exists when the graph is built,
 * a separate restore action is scheduled with those directories' assets and cache files as
 * outputs, and publish then runs with --no-restore and depends on them. Without the file, publish
 * restores on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Bee.Core;
using Bee.DotNet.Experimental;
using Bee.Tools;
using NiceIO;
using Backend = Bee.Core.Backend;
using ExecuteArgs = Bee.Tools.Shell.ExecuteArgs;

namespace Bee.CSharpSupport.Experimental;

public class MSBuildProgram
{
    private readonly NPath _projectPath;
    private IMSBuildProgramDependencyResolver _dependencyResolver;
    /// <summary>
    /// Restore and publish actions both join this pool, so they share one concurrency limit.
    /// </summary>
    public const string MSBuildPublishOrRestoreConcurrencyPool = "msbuild-restore-or-publish";
    public string Name => _projectPath.FileName;
    public MSBuildProgram(NPath projectPath, IMSBuildProgramDependencyResolver dependencyResolver = null)
    {
        _projectPath = projectPath;
        // Without a resolver, dependencies come from ManualMSBuildProgramDependencyResolver.
        _dependencyResolver = dependencyResolver ?? new ManualMSBuildProgramDependencyResolver();
    }

    /// <summary>
    /// Each intermediate directory gives two restore output paths, project.assets.json and
    /// project.nuget.cache; they become the restore action's outputs and extra inputs of the
    /// publish.
    /// </summary>
    static IEnumerable<NPath> GetRestoreOutputsForIntermediateDirs(IEnumerable<NPath> intermediateDirs)
    {
        foreach (var dir in intermediateDirs)
        {
            yield return dir.Combine("project.assets.json");
            yield return dir.Combine("project.nuget.cache");
        }
    }

    /// <summary>
    /// Holds one file per project and settings hash; each file lists MSBuild intermediate
    /// directories, one path per line.
    /// </summary>
    public static NPath IntermediateDirsInfoDirectory => Backend.Current.ArtifactsPath.Combine("msbuild-intermediate-dirs");
    
    /// <summary>
    /// A null sdk falls back to Sdk7; when given, mainoutputExtensionWithDot picks the file moved
    /// to the front of the result, which callers treat as the main output.
    /// </summary>
    DeployableDirectory SetupRunDotnetPublish(MSBuildPublishArgs args, DotNetSdk sdk, bool selfContained, string mainoutputExtensionWithDot = null)
    {
        sdk ??= DotNetSdk.Sdk7;

        //we want to use restore to detect msbuild's intermediate directories, and use that to do this proper restore
        //which we can divide from the regular publish / build
        GetDependenciesForBuildOrPublish(args, sdk, out var allDependencies, out var restoreDependencies, out var knownMSBuildIntermediateDirs);

        // When args has no OutputSpecProvider, the default provider describes the publish outputs.
        var outputSpec = args.OutputSpecProvider?.GetOutputForPublishDir(args.OutputDir) ?? new DefaultMSBuildPublishOutputSpecProvider().GetOutputForPublishDir(args.OutputDir); 
        // Null means the detection file is not on disk yet, for example on a first build, so the
        // publish must do its own restore.
        if (knownMSBuildIntermediateDirs == null)
        {
            SchedulePublishFor(_projectPath, args, sdk, selfContained, allDependencies, outputSpec, args.OutputDir, false);
        }
        else
        {
            var restoreOutputs =
                GetRestoreOutputsForIntermediateDirs(knownMSBuildIntermediateDirs).ToList();

            ScheduleRestoreFor(_projectPath, args, sdk, selfContained, restoreDependencies, restoreOutputs);

            // Making the restore outputs publish inputs orders publish after restore, which
            // --no-restore relies on.
            var publishDependencies = allDependencies.Concat(restoreOutputs);
            SchedulePublishFor(_projectPath, args, sdk, selfContained, publishDependencies, outputSpec, args.OutputDir, skipRestore: true);
        }

        // Spec output files, plus every file already on disk anywhere under the spec's output
        // directories at graph-build time; Distinct removes duplicates only among the directory
        // files.
        var files = outputSpec.OutputFiles.Select(f => f.Path)
            .Concat(outputSpec.outputDirectories.SelectMany(d => d.FilesIfExists("*", true)).Distinct())
            .ToList();

        SortWithMainOutputFirst(files, args.OutputDir, mainoutputExtensionWithDot);
        // An empty file list yields a placeholder directory rather than an empty deployable.
        if (files.Count == 0) return DummyDirectory.For(args.OutputDir);
        return DeployableDirectory.FromDirectoryAndFiles(args.OutputDir, files);
    }
    
    void GetDependenciesForBuildOrPublish(
        MSBuildPublishArgs args, 
        DotNetSdk sdk,
        out List<NPath> dependencies,
        out List<NPath> dependenciesForRestore,
        out List<NPath> knownMSBuildIntermediateDirs)
    {
        var hash = new KnuthHash();
        hash.Add(_projectPath);
        hash.Add(args.Configuration);
        hash.Add(args.SpecificRid);
        hash.Add(args.TargetFramework);
        hash.Add(args.CustomMSBuildProperties);
        // Project path, configuration, rid, target framework and custom properties all feed the
        // hash, so changing any of them points to a different info file under a folder named after
        // the project file.
        var intermediateFileInfo = IntermediateDirsInfoDirectory.Combine(Name + "/" + hash.ShortFileNameSafeString + ".unityintermediatedirs");
        
        dependencies = _dependencyResolver.ResolveDependencies(_projectPath, args.Configuration, sdk).ToList();
        // Restore only depends on .csproj, .targets and .props files, so edits to other
        // dependencies do not rerun it.
        dependenciesForRestore = dependencies.Where(d => d.Extension == "csproj" || d.Extension == "targets" || d.Extension == "props").ToList();
        
        // The detection action is scheduled on every call; its output file is then added as an
        // input of both restore and publish.
        ScheduleMSBuildRestoreDirectoriesBeeShouldWatch(_projectPath, args, sdk, intermediateFileInfo, dependenciesForRestore);
        
        dependencies.Add(intermediateFileInfo);
        dependenciesForRestore.Add(intermediateFileInfo);

        knownMSBuildIntermediateDirs = null;
        // The file is read while the graph is being built, so it reflects what the detection
        // action wrote in an earlier run.
        if (intermediateFileInfo.FileExists())
        {
            knownMSBuildIntermediateDirs = intermediateFileInfo.ReadAllLines().Select(l => new NPath(l)).ToList();
        }
    }

    /// <summary>
    /// For Foo.csproj with ".dll", publishDir/Foo.dll moves to index 0 if the list holds it; a null
    /// extension or a missing file leaves the order unchanged.
    /// </summary>
    void SortWithMainOutputFirst(List<NPath> files, NPath publishDir, string mainoutputExtensionWithDot)
    {
        if (mainoutputExtensionWithDot != null)
        {
            var mainbeedetectedoutput = publishDir.Combine(_projectPath.FileNameWithoutExtension + mainoutputExtensionWithDot);
            var idx = files.IndexOf(mainbeedetectedoutput);
            if (idx != -1)
            {
                files.RemoveAt(idx);
                files.Insert(0, mainbeedetectedoutput);
            }
        }
    }

    public DotNetFrameworkDependentApp PublishFrameworkDependantApp(MSBuildPublishArgs args, DotNetSdk sdk = null)
    {
        // ".dll" puts the project's assembly first in the returned directory.
        var publishDir = SetupRunDotnetPublish(args, sdk, false, ".dll");
        // The lambda runs later; if the publish directory lists no files, it falls back to the
        // expected <project>.dll path in the output directory.
        return new DotNetFrameworkDependentApp(() =>
            publishDir.Files.Any() ? publishDir.Files.ToArray() : new NPath[] {args.OutputDir.Combine(_projectPath.FileNameWithoutExtension + ".dll")});
    }

    public DeployableDirectory PublishDeployables(MSBuildPublishArgs args, DotNetSdk sdk = null)
    {
        return SetupRunDotnetPublish(args, sdk, false);
    }

    /// <summary>
    /// Sets up a publish for a self contained app. The rid has to be selected in advance
    /// </summary>
    public SelfContainedDotnetProgram SetupPublishSelfContainedApp(MSBuildPublishArgs args, DotNetSdk sdk = null)
    {
        // Passing the host executable extension sorts the apphost to the front.
        var files = SetupRunDotnetPublish(args, sdk, true, HostPlatform.Exe);

        //when .net publishes a self contained apps, it copies both apphost and the runtime to the publish dir
        //we just want to deploy apphost, as the considered Deployable, so just select that.
        //restore has probably failed, if we don't have a host.
        if (!files.Files.Any())
        {
            return new SelfContainedDotnetProgram(args.OutputDir.Combine(_projectPath.FileNameWithoutExtension + HostPlatform.Exe), new DeployablesCollection<DeployableFile>());
        }
        
        // This is the apphost only when sorting found it; otherwise it is whichever file came
        // first.
        var deployable = (DeployableFile) files.Files.First();
            
        //and put the rest of the directory contents in auxillary files.
        var aux = new DeployablesCollection<DeployableFile>();
        
        // Every other file becomes an auxiliary deployable that keeps its path relative to the
        // output directory.
        aux.Add(files.Files.Skip(1).Select(f => new DeployableFile(f, f.RelativeTo(args.OutputDir))).ToArray());
        return new SelfContainedDotnetProgram(deployable, aux);
    }

    public virtual void ScheduleMSBuildRestoreDirectoriesBeeShouldWatch(NPath programPath, MSBuildPublishArgs args, DotNetSdk sdk, NPath intermediateFileInfo, IEnumerable<NPath> dependencies)
    {
        var shellCommandArgs = ShellCommandArgsForRestoreDirectoriesBeeShouldWatch(programPath, args, sdk, intermediateFileInfo, dependencies);
        Backend.Current.AddShellCommandAction(shellCommandArgs);
    }
    
    /// <summary>
    /// Only on Windows are the variables set that tell MSBuild and the dotnet CLI to use the
    /// MSBuild server; other platforms get no change.
    /// </summary>
    internal static void UseMSBuildServerIfStable(ShellCommandArgs args)
    {
        if (HostPlatform.IsWindows)
        {
            args.EnvironmentVariables.Add("MSBUILDUSESERVER", "1");
            args.EnvironmentVariables.Add("DOTNET_CLI_USE_MSBUILD_SERVER", "1");
        }
    }

    /// <summary>
    /// Builds a `dotnet msbuild` call that runs only the UnityWriteIntermediateDirsToWatch target,
    /// passes the absolute info-file path and the current directory as properties, and redirects
    /// stdout into that same file. Custom properties and the rid are forwarded so detection sees
    /// the same settings as publish. The pool is per configuration, for example
    /// "msbuild-deps-Release".
    /// </summary>
    protected static ShellCommandArgs ShellCommandArgsForRestoreDirectoriesBeeShouldWatch(NPath programPath, MSBuildPublishArgs args, DotNetSdk sdk, NPath intermediateFileInfo, IEnumerable<NPath> dependencies)
    {
        var invocation = new List<string>
        {
            programPath.ToString(),
            $"-property:Configuration={args.Configuration}",
            $"-property:RestoreDirectoriesBeeShouldWatchFile={intermediateFileInfo.MakeAbsolute()}",
            $"-property:BuildRoot={NPath.CurrentDirectory.ToString(SlashMode.Native)}",
            "-target:UnityWriteIntermediateDirsToWatch",
        };
        if (args.CustomMSBuildProperties != null)
        {
            foreach (var p in args.CustomMSBuildProperties)
            {
                invocation.Add($"-p:{p.Key}={p.Value}");
            }
        }

        if (args.SpecificRid != null)
        {
            invocation.Add($"-p:RuntimeIdentifier={args.SpecificRid}");
        }
        
        var exe = sdk.ExecuteArgsForVerb("msbuild", invocation.ToArray());
        var inputs = new List<NPath> {programPath, sdk.Muxer};
        inputs.AddRange(dependencies);
        return new ShellCommandArgs
        {
            Name = "DetectMSBuildIntermediateDirs",
            Command = exe.Executable.InQuotesResolved(SlashMode.Native),
            Arguments = { exe.Arguments },
            EnvironmentVariables = { exe.EnvVars },
            Inputs = { inputs },
            Outputs = { new Output() { Path = intermediateFileInfo, Flags = OutputFlags.RedirectedStdout | OutputFlags.DontMakeOutputDirs } },
            SharedResources = { sdk.DotnetBuildServersResource.Name },
            ConcurrencyPools = { "msbuild-deps-"+args.Configuration }
        }.With(UseMSBuildServerIfStable);
    }

    public virtual void ScheduleRestoreFor(NPath projectPath, MSBuildPublishArgs args, DotNetSdk sdk, bool selfContained, IEnumerable<NPath> dependencies, IEnumerable<NPath> outputs)
    {
        // Skips scheduling when an action already produces the first restore output, so a restore
        // for the same intermediate directories is not registered twice.
        if (Backend.Current.HasAction(outputs.First())) return;
        var shellCommandArgs = ShellCommandArgsForRestore(projectPath, args, sdk, dependencies, outputs);
        Backend.Current.AddShellCommandAction(shellCommandArgs);
    }

    /// <summary>
    /// Builds a quiet `dotnet restore` with the configuration, custom properties and, when set, the
    /// rid through -r; outputs are marked so the backend does not create their directories.
    /// </summary>
    protected static ShellCommandArgs ShellCommandArgsForRestore(NPath projectPath, MSBuildPublishArgs args, DotNetSdk sdk, IEnumerable<NPath> dependencies, IEnumerable<NPath> outputs)
    {
        var invocation = new List<string>
        {
            projectPath.ToString(SlashMode.Native),
            $"-p:Configuration={args.Configuration}",
            "-v", "quiet", "/nologo"
        };
        if (args.CustomMSBuildProperties != null)
        {
            foreach (var p in args.CustomMSBuildProperties)
            {
                invocation.Add($"-p:{p.Key}={p.Value}");
            }
        }

        if (args.SpecificRid != null)
        {
            invocation.Add("-r");
            invocation.Add(args.SpecificRid);
        }

        var exe = sdk.ExecuteArgsForVerb("restore", invocation.ToArray());
        var inputs = new List<NPath> {projectPath, sdk.Muxer};  
        inputs.Add(dependencies);  
        return new ShellCommandArgs
        {
            Name = "DotnetRestore",
            Command = exe.Executable.InQuotesResolved(SlashMode.Native),
            Arguments = { exe.Arguments },
            EnvironmentVariables = { exe.EnvVars },
            Inputs = { inputs },
            Outputs = { outputs.Select(f => new Output(){ Path = f, Flags = OutputFlags.DontMakeOutputDirs}) },
            SharedResources = { sdk.DotnetBuildServersResource.Name },
            ConcurrencyPools = { MSBuildPublishOrRestoreConcurrencyPool }
        }.With(UseMSBuildServerIfStable);
    }
    
    public virtual void SchedulePublishFor(NPath projectPath, MSBuildPublishArgs args, DotNetSdk sdk, bool selfContained, IEnumerable<NPath> dependencies,MSBuildPublishOutputSpec outputSpec, NPath intermediateDir, bool skipRestore)
    {
        var shellCommandArgs = ShellCommandArgsForPublish(projectPath, args, sdk, selfContained, dependencies, outputSpec, intermediateDir, skipRestore);
        Backend.Current.AddShellCommandAction(shellCommandArgs);
    }

    /// <summary>
    /// Builds the `dotnet publish` call with output directory, configuration and quiet logging,
    /// then adds flags in order: --no-restore when a separate restore ran, self-contained true when
    /// asked, the target framework, and the rid.
    /// </summary>
    protected static ShellCommandArgs ShellCommandArgsForPublish(NPath projectPath, MSBuildPublishArgs args, DotNetSdk sdk, bool selfContained, IEnumerable<NPath> dependencies, MSBuildPublishOutputSpec outputSpec, NPath intermediateDir, bool skipRestore)
    {
        var invocation = new List<string>
        {
            projectPath.ToString(SlashMode.Native),
            "-o", intermediateDir.ToString(SlashMode.Native),
            "-c", args.Configuration,
            "-v", "quiet", "/nologo"
        };

        if (skipRestore)
        {
            invocation.Add("--no-restore");
        }

        if (selfContained)
        {
            invocation.Add("--self-contained");
            invocation.Add("true");
        }

        if (args.TargetFramework != null)
        {
            invocation.Add("-f");
            invocation.Add(args.TargetFramework);
        }

        if (args.SpecificRid != null)
        {
            invocation.Add("-r");
            invocation.Add(args.SpecificRid);

            // With a rid but no self-contained request, framework dependence is stated explicitly.
            if (!selfContained)
            {
                invocation.Add("--no-self-contained");
            }
        }


        if (args.CustomMSBuildProperties != null)
        {
            foreach (var p in args.CustomMSBuildProperties)
            {
                invocation.Add($"-p:{p.Key}={p.Value}");
            }
        }

        // In debug mode MSBuild also writes a binary log beside the output directory, named
        // <dir>.binlog.
        if (BeeEnvVar.IsDebugMode)
        {
            var binlog = new NPath($"{intermediateDir}.binlog");
            invocation.Add($"-binaryLogger:LogFile={binlog}");
        }

        var exe = sdk.ExecuteArgsForVerb("publish", invocation.ToArray());
        var inputs = new List<NPath> {projectPath, sdk.Muxer};  
        inputs.Add(dependencies);
        
        // In debug mode, the call stack of the scheduling code is written to <dir>.stacktrace by
        // its own action and added as a publish input.
        if (BeeEnvVar.IsDebugMode)
        {
            var st = new StackTrace().ToString();
            var debugfile = new NPath($"{intermediateDir}.stacktrace");
            Backend.Current.AddWriteTextAction(debugfile, st);
            inputs.Add(debugfile);
        }

        // Outputs come straight from the output spec, so the files and directories listed in the
        // result match what this action declares.
        return new ShellCommandArgs
        {
            Name = "DotnetPublish",
            Command = exe.Executable.InQuotesResolved(SlashMode.Native),
            Arguments = { exe.Arguments },
            EnvironmentVariables = { exe.EnvVars },
            Inputs = { inputs },
            OutputDirectories =
            {
                outputSpec.outputDirectories
            },
            Outputs =
            {
                outputSpec.OutputFiles
            },
            SharedResources =
            {
                sdk.DotnetBuildServersResource.Name
            },
            ConcurrencyPools = { MSBuildPublishOrRestoreConcurrencyPool }
        }.With(UseMSBuildServerIfStable);
    }
    
    /// <summary>
    /// Placeholder directory holding one deployable file, dummy&lt;hash of path&gt;, inside the
    /// given directory; Subdirectory returns another placeholder for the combined path.
    /// </summary>
    private record DummyDirectory : DeployableDirectory
    {
        public override DeployableDirectory Subdirectory(NPath subdirectoryRelativePath) =>
            For(DirectoryPath.Combine(subdirectoryRelativePath));

        public static DummyDirectory For(NPath directoryPath)
        {
            var name = $"dummy{directoryPath.GetHashCode()}";
            var files = new DummyDirectory()
            {
                DirectoryPath = directoryPath,
            };
            files.Deployables.Add(new DeployableFile(directoryPath.Combine(name), name));
            return files;
        }
    }
}
