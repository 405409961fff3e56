/*
 * Builds the text of a Visual Studio C# project file for a CSharpProgram and registers a backend
 * action that writes it. Callers configure the object through setters and conditional values until
 * it is locked, either by Setup or by reading RedirectMSBuildBuildTargetToBee or
 * BeeOutputAssemblyPath; after that the guarded setters throw. Setup picks an SDK-style or classic
 * content builder, keeps the text in Contents and makes the write depend on referenced outputs
 * that have build actions. ReferenceModeCallback decides whether each referenced C# program is
 * used as a project reference or as a built assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.DotNet;
using Bee.VisualStudioSolution;
using NiceIO;

namespace Bee.CSharpSupport
{
    public class ProjectFile : IProjectFile
    {
        NPath _path;

        /// <summary>
        /// Null until assigned, which makes ConfigurationsForProgram fall back to the program's
        /// default configuration.
        /// </summary>
        CSharpProgramConfiguration[] _explicitConfigurationsToUse;

        public CSharpProgram Program { get; }

        public CSharpProgramConfiguration[] ExplicitConfigurationsToUse
        {
            get => _explicitConfigurationsToUse;
            // Only the first non-null assignment succeeds; any later assignment throws, even one
            // with the same value. Assigning null while unset leaves it unset, and this setter
            // does not check the lock.
            set
            {
                if (_explicitConfigurationsToUse != null)
                    throw new ArgumentException($"{nameof(ExplicitConfigurationsToUse)} of ProjectFile {_path} is already set");
                _explicitConfigurationsToUse = value;
            }
        }

        public NPath Path
        {
            // The first read computes the default path and caches it in _path, so once Path, Guid
            // or Setup has been read the setter below throws.
            get { return _path ?? (_path = CalculateDefaultPath()); }
            set
            {
                ThrowIfLocked();
                // Path can be assigned at most once and only before locking; the message says
                // whether the rejected value equals the stored one.
                if (_path != null)
                {
                    string s = $"ProjectFile.Path is already set. It's set to {_path}";
                    if (_path == value)
                        s += " ,which the current invocation is also trying to set it to.";
                    else
                        s += $" ,the current invocation is trying to set it to {value}";
                    throw new InvalidOperationException(s);
                }

                _path = value;
            }
        }
        
        void ThrowIfLocked()
        {
            if (_locked)
                throw new InvalidOperationException("Cannot modify ProjectFile after Setup has been called on it");
        }

        /// <summary>
        /// Each entry pairs a file system directory with a solution folder, kept in the order
        /// AddCustomLinkRoot was called.
        /// </summary>
        internal List<Tuple<NPath,NPath>> _customLinkRoots = new List<Tuple<NPath,NPath>>();

        public void AddCustomLinkRoot(NPath fileSystemDirectory, NPath solutionFolder)
        {
            ThrowIfLocked();
            _customLinkRoots.Add(new Tuple<NPath,NPath>(fileSystemDirectory, solutionFolder));
        }

        public readonly ValueWithConditions<NPath, CSharpProgramConfiguration> OutputPath = new ValueWithConditions<NPath, CSharpProgramConfiguration>();
        public ValueWithConditions<StartInfo, CSharpProgramConfiguration> StartInfo { get; } = new ValueWithConditions<StartInfo, CSharpProgramConfiguration>();
        public ValueWithConditions<Tools.Shell.ExecuteArgs, CSharpProgramConfiguration> BuildCommand { get; } = new ValueWithConditions<Tools.Shell.ExecuteArgs, CSharpProgramConfiguration>();

        public IProjectConfiguration[] Configurations
        {
            get
            {
                var c = ConfigurationsForProgram.Cast<IProjectConfiguration>().ToArray();
                return c.Any()
                    ? c
                    //if a csharpprogram configuration has been set up that does not set configurations, we should suffice with the debug configuration
                    : new IProjectConfiguration[] { new CSharpProgramConfiguration(CSharpCodeGen.Debug) };
            }
        }

        /// <summary>
        /// Holds the explicit configurations when assigned, otherwise one element,
        /// CSharpProgram.DefaultConfig. It is empty only when an empty array was assigned, the case
        /// where Configurations falls back to Debug.
        /// </summary>
        internal CSharpProgramConfiguration[] ConfigurationsForProgram => ExplicitConfigurationsToUse ?? new[] { CSharpProgram.DefaultConfig };

        /// <summary>
        /// Distinct removes a program referenced in several configurations, so each referenced
        /// project file appears once.
        /// </summary>
        public IEnumerable<IProjectFile> Dependencies => ConfigurationsForProgram
                    .SelectMany(CSharpProgramsToReferenceByCSProjFor)
                    .Distinct()
                    .Select(r => r.ProjectFile);

        public bool IsGenerated => true;

        public string GuidForProjectKind
        {
            get { return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"; } // this is the guid for c# projects
        }

        /// <summary>
        /// Returns the same platform for every configuration.
        /// </summary>
        public string VisualStudioProjectPlatformIdentifierFor(IProjectConfiguration configuration)
        {
            return "Any CPU";
        }

        public List<NPath> AdditionalFiles { get; } = new List<NPath>();

        public ValueWithConditions<NPath, IProjectConfiguration> IntermediateOutputPath { get; } = new ValueWithConditions<NPath, IProjectConfiguration>();

        public Dictionary<string, string> AdditionalProperties { get; } = new Dictionary<string, string>();

        public List<string> TargetFrameworkMonikersOverride { get; } = new List<string>();

        /// <summary>
        /// _locked blocks the guarded setters; _setUp only makes Setup run its body once.
        /// </summary>
        bool _locked;
        bool _setUp;
        bool _redirectMSBuildBuildTargetToBee;

        public bool RedirectMSBuildBuildTargetToBee
        {
            get
            {
                // Reading locks the object, so a value read here cannot be changed later by the
                // setter.
                _locked = true;
                return _redirectMSBuildBuildTargetToBee;
            }

            set
            {
                ThrowIfLocked();
                _redirectMSBuildBuildTargetToBee = value;
            }
        }

        NPath _beeOutputAssemblyPath;
        public NPath BeeOutputAssemblyPath
        {
            get
            {
                _locked = true;
                return _beeOutputAssemblyPath;
            }

            set
            {
                ThrowIfLocked();
                _beeOutputAssemblyPath = value;
            }
        }

        internal ProjectFile(CSharpProgram program, IEnumerable<NPath> embeddedResources = null, IEnumerable<NPath> contentResources = null)
        {
            Program = program;
            _embeddedResources = embeddedResources ?? Array.Empty<NPath>();
            _contentResources = contentResources ?? Array.Empty<NPath>();
        }

        IEnumerable<NPath> _embeddedResources;
        IEnumerable<NPath> _contentResources;

        public string Contents;

        public NPath Setup()
        {
            // Setup is idempotent: a second call returns the same path without writing again.
            // Reading a locking getter first does not count as a call.
            if (_setUp)
                return Path;
            // Both flags are set before any work, so later setter calls throw even during content
            // generation.
            _setUp = _locked = true;

            // We want a sdk-style project file whenever possible, as it is a lot easier to read, understand and modify. There are some cases where that is not possible, so have a fallback.
            var generator = Program.Framework.ForAny().Any(SdkStyleProjectFileContentBuilder.IsRequiredByFramework) || BeeOutputAssemblyPath != null
                    ? (ProjectFileContentBuilder)new SdkStyleProjectFileContentBuilder(this)
                    : new ProjectFileContentBuilder(this);

            // The builder chosen above is SDK-style when any framework of the program requires it
            // or BeeOutputAssemblyPath is set, and classic otherwise; the resource sequences are
            // materialized into arrays for it.
            Contents = generator.ProjectFileContentsFor(_embeddedResources.ToArray(), _contentResources.ToArray());

            Backend.Current.AddWriteTextAction(Path, Contents, "CSProject");
            // Only paths the backend has an action for become dependencies of the write.
            // Enumerating the file list also sets up the project files of programs referenced by
            // csproj.
            Backend.Current.AddDependency(Path, FilesThatAreRequiredForIDEToOpenThisProjectFile().Where(p => Backend.Current.HasAction(p)), DependencyKind.Builtin);
            return Path;
        }

        /// <summary>
        /// Yields sources and embedded resources from any configuration, then each configuration's
        /// references: assembly paths, project file paths of programs referenced by csproj, or the
        /// output path of programs built for that configuration.
        /// </summary>
        IEnumerable<NPath> FilesThatAreRequiredForIDEToOpenThisProjectFile()
        {
            foreach (var input in Program.Sources.ForAny().SelectMany(s => s.GetFiles()))
                yield return input;

            foreach (var embeddedInput in Program.Resources.ForAny().Select(r => r.PathToEmbed))
                yield return embeddedInput;

            foreach (var config in ConfigurationsForProgram)
            {
                foreach (var reference in Program.References.For(config))
                {
                    if (reference is DotNetAssembly dnaref)
                        yield return dnaref.Path;

                    if (reference is CSharpProgram cprogref)
                    {
                        if (ReferenceModeCallback(cprogref) == ReferenceMode.ByCSProj)
                        {
                            // Setup returns early on repeat calls, so a program referenced from
                            // several configurations is generated once.
                            cprogref.ProjectFile.Setup();
                            yield return cprogref.ProjectFilePath;
                        }
                        else
                            yield return cprogref.SetupSpecificConfiguration(config).Path;
                    }
                }
            }
        }

        NPath CalculateDefaultPath()
        {
            var configs = ConfigurationsForProgram;
            var sourceDirOrFiles = configs.SelectMany(c => Program.Sources.For(c));
            // Only file entries of the sources are used to place the project file.
            var directory = DetermineBestDirectoryForProjectFileBasedOnCsFilesInProject(sourceDirOrFiles.OfType<OneOrMoreFile_NPath>().Select(w => w.Path).ToList());

            // The name comes from Program.Path or else Program.FileName without its extension, so
            // FileName "Foo.dll" gives "Foo.gen.csproj" in the chosen directory.
            var fileName = Program.Path?.FileNameWithoutExtension ?? new NPath(Program.FileName).FileNameWithoutExtension;
            return directory.Combine($"{fileName}.gen.csproj");
        }

        /// <summary>
        /// Returns an empty path for an empty list.
        /// </summary>
        internal static NPath DetermineBestDirectoryForProjectFileBasedOnCsFilesInProject(List<NPath> sourcesAndDirectories)
        {
            if (!sourcesAndDirectories.Any())
                return "";

            // Keeps the entries that lack a "cs" extension; when none remain, the parents of all
            // entries are used instead. For "src/a/X.cs" and "src/b/Y.cs" that gives "src/a" and
            // "src/b", whose shared parent is "src".
            var csSources = sourcesAndDirectories.Where(s => !s.HasExtension("cs")).ToList();
            var directories = !csSources.Any() ? sourcesAndDirectories.Select(s => s.Parent) : csSources;

            return SharedParentOfDirectories(directories);
        }

        static NPath SharedParentOfDirectories(IEnumerable<NPath> directories)
        {
            if (!directories.Any())
                return "";

            // Starting from the first directory, the guess walks up until each directory is equal
            // to it or below it. With "src/a" and "src/b", "src/b" is not under "src/a", so the
            // guess becomes "src".
            var guess = directories.First();
            foreach (var dir in directories)
            {
                // If walking up has left the guess null, the current directory restarts it.
                if (guess == null)
                    guess = dir;

                while (!(dir.IsChildOf(guess) || dir == guess))
                    guess = guess.Parent;
            }

            return guess;
        }
        /// <summary>
        /// <para>This gets or sets the project-wide root namespace.</para>
        /// </summary>
        public string RootNameSpace { get; set; }

        public string Name
        {
            get
            {
                // A trailing "gen" extension is stripped, so a program file named "Foo.gen.dll"
                // yields "Foo".
                var name = new NPath(Program.Path?.FileNameWithoutExtension ?? new NPath(Program.FileName).FileNameWithoutExtension);
                return name.HasExtension("gen") ? name.FileNameWithoutExtension : name.ToString();
            }
        }

        /// <summary>
        /// The derived Guid hashes the project path, so reading it caches the default Path and Path
        /// can no longer be assigned.
        /// </summary>
        public Guid Guid => Program.ExplicitGuid == Guid.Empty
            ? ProjectGeneration.ProjectGenerationUtils.GuidForName(Path.ToString())
            : Program.ExplicitGuid;

        [Obsolete("Use ProjectGenerationUtils.GuidForName")]
        public static Guid GuidForName(string name) => ProjectGeneration.ProjectGenerationUtils.GuidForName(name);

        public override string ToString()
        {
            return Name ?? base.ToString();
        }

        /// <summary>
        /// The default references every program by project file; Dependencies, the IDE file list
        /// and DotNetAssembliesToReferenceFor all consult this callback.
        /// </summary>
        public Func<CSharpProgram, ReferenceMode> ReferenceModeCallback = cp => ReferenceMode.ByCSProj;
        public enum ReferenceMode
        {
            ByCSProj,
            ByDotNetAssembly,
        }

        /// <summary>
        /// Programs whose callback result is ByDotNetAssembly are excluded here and handled by
        /// DotNetAssembliesToReferenceFor.
        /// </summary>
        internal IEnumerable<CSharpProgram> CSharpProgramsToReferenceByCSProjFor(CSharpProgramConfiguration configuration)
        {
            return Program.References.For(configuration)
                .OfType<CSharpProgram>().Where(cp => ReferenceModeCallback(cp) == ReferenceMode.ByCSProj);
        }

        internal IEnumerable<CSharpProjectFileReference> CSharpProjectFileReferences(CSharpProgramConfiguration configuration)
        {
            return Program.References.For(configuration).OfType<CSharpProjectFileReference>();
        }

        internal IEnumerable<DotNetAssembly> DotNetAssembliesToReferenceFor(CSharpProgramConfiguration configuration)
        {
            foreach (var r in Program.References.For(configuration))
            {
                // A program referenced as an assembly is built for the same configuration, and its
                // assembly is yielded instead of a project reference.
                if (r is CSharpProgram cp && ReferenceModeCallback(cp) == ReferenceMode.ByDotNetAssembly)
                    yield return cp.SetupSpecificConfiguration(configuration);

                // Plain assembly references are passed through unchanged whatever the callback
                // says.
                if (r is DotNetAssembly assembly)
                    yield return assembly;
            }
        }
    }
}
