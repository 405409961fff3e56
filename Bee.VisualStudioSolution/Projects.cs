/*
 * Reads Visual Studio solution text into project entries and writes new solution text from
 * projects added in code. SlnReader matches the Project lines with a regex. It pairs each project
 * with the configurations listed for its GUID and builds a folder path from the NestedProjects
 * section. VisualStudioSolution collects ProjectAndFolder entries and solution configurations, and
 * CalculateProjects expands them with recursive dependencies. Contents then renders everything
 * through SlnWriter, whose disposable section handles manage the indentation. Setup registers that
 * text as a write action on Backend.Current and sets up each generated project the solution lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.ProjectGeneration;
using Bee.Tools;
using NiceIO;

namespace Bee.VisualStudioSolution;

/// <summary>
/// Pairs a project with its slash-separated solution folder; an empty folder means the solution
/// root. AddDependenciesToo marks entries whose dependencies CalculateProjects pulls in, and a null
/// Folder is later replaced by DefaultSolutionFolderFor.
/// </summary>
public struct ProjectAndFolder
{
    public IProjectFile ProjectFile { get; set; }
    public NPath Folder { get; set; }
    public bool AddDependenciesToo { get; set; }

    public override string ToString()
    {
        if (ProjectFile != null)
            return ProjectFile.Name;
        return base.ToString();
    }
}

public class SlnReader
{
    /// <summary>
    /// Parses the text first, then rebuilds each entry so its project path, which is relative in
    /// the file, is resolved against the solution's own directory. The result is lazy, so the
    /// projection runs on each enumeration.
    /// </summary>
    public static IEnumerable<ProjectAndFolder> Parse(NPath slnFilePath)
    {
        var projects = Parse(slnFilePath.ReadAllText());
        // The lambda below captures slnFilePath, so it must be made absolute before enumeration
        // for Parent to give an absolute directory.
        slnFilePath = slnFilePath.MakeAbsolute();
        projects = projects.Select(paf => new ProjectAndFolder
        {
            ProjectFile = new ParsedProjectReference(Guid.Parse(paf.ProjectFile.GuidForProjectKind), paf.ProjectFile.Name,
                paf.ProjectFile.Path.MakeAbsolute(slnFilePath.Parent), paf.ProjectFile.Guid)
                { Configurations = paf.ProjectFile.Configurations },
            Folder = paf.Folder,
            AddDependenciesToo = paf.AddDependenciesToo,
        });
        return projects;
    }

    /// <summary>
    /// Value equality of the record lets Distinct merge repeated lines. For example, the ActiveCfg
    /// and Build.0 lines for "Debug|x64" both yield ("Debug", "x64"), and only one is kept.
    /// </summary>
    private record ParsedProjectConfiguration(string Identifier, string Platform) : IProjectConfiguration;
    /// <summary>
    /// IProjectFile built from one Project line. It reports no dependencies, and IsGenerated is
    /// false, so VisualStudioSolution.Setup skips it and never calls its Setup.
    /// </summary>
    private class ParsedProjectReference : IProjectFile
    {
        public ParsedProjectReference(Guid kind, string name, NPath path, Guid guid)
        {
            // Stored in the braced "B" form, which Guid.ToString writes in lowercase, and written
            // back verbatim by Contents.
            GuidForProjectKind = kind.ToString("B");
            Name = name;
            Path = path;
            Guid = guid;
        }

        public Guid Guid { get; }
        public string Name { get; }
        public NPath Path { get; }
        public IProjectConfiguration[] Configurations { get; set; }
        public IEnumerable<IProjectFile> Dependencies => Enumerable.Empty<IProjectFile>();
        public bool IsGenerated => false; // Can't be sure given that we're parsing a finished solution
        public string GuidForProjectKind { get; }
        public NPath Setup() => Path;

        /// <summary>
        /// Assumes the configuration came from this parser; any other IProjectConfiguration type
        /// throws InvalidCastException here.
        /// </summary>
        public string VisualStudioProjectPlatformIdentifierFor(IProjectConfiguration configuration) =>
            ((ParsedProjectConfiguration)configuration).Platform;
    }

    /// <summary>
    /// nesting maps a child GUID to its parent folder GUID, and folders maps a solution-folder GUID
    /// to its display name. The struct is copied by value, but both copies share the same
    /// dictionaries.
    /// </summary>
    struct ParseState
    {
        public Dictionary<Guid, Guid> nesting;
        public Dictionary<Guid, string> folders;
    }

    public static IEnumerable<ProjectAndFolder> Parse(string content)
    {
        // Multiline makes ^ match at every line start, so each Project line yields one match. Both
        // GUIDs must be exactly 36 characters with no braces inside the group.
        var projectPattern = new Regex(@"^Project\(""\{(?<kind>[A-Fa-f\d\-]{36})\}""\)\s*=\s*""(?<name>[^""]+)"",\s*""(?<path>[^""]+)"",\s*""\{(?<guid>[A-Fa-f\d\-]{36})}""", RegexOptions.Multiline);
        // Matched once over the whole ProjectConfigurationPlatforms section. The repeated spec
        // group records one capture per line, and each spec holds exactly one guid, config and
        // platform capture, so capture i lines up across all four groups. For example,
        // "{G}.Release|Win32.ActiveCfg = Release|x64" gives guid G, config "Release" and platform
        // "x64". If the section is missing, the match fails and every capture count is zero.
        var configurationPattern = new Regex(@"
GlobalSection\(ProjectConfigurationPlatforms\)[^\{]*
    (?<spec>
        \s*\{(?<guid>[A-Fa-f\d\-]{36})\}\.[^=]*
        =
        \s*(?<config>[^\|]+)\|(?<platform>[^\n]+)\n
    )*
\s*EndGlobalSection
", RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
        // Works the same way for NestedProjects, where each "{child} = {parent}" line adds one
        // capture to chi and to par.
        var childToParentPattern = new Regex(@"
GlobalSection\(NestedProjects\)[^\{]*
    (?<relationship>
        \s*\{(?<chi>[A-Fa-f\d\-]{36})\}\s*
        =
        \s*\{(?<par>[A-Fa-f\d\-]{36})\}\s*
    )*
EndGlobalSection", RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
        var projectMatchesInFile = projectPattern.Matches(content);
        var configurationMatches = configurationPattern.Match(content);
        var nestingMatches = childToParentPattern.Match(content);

        var configurationPerGuid = new Dictionary<Guid, List<ParsedProjectConfiguration>>();
        for (var i = 0; i < configurationMatches.Groups["spec"].Captures.Count; i++)
        {
            var guid = Guid.Parse(configurationMatches.Groups["guid"].Captures[i].Value);
            var config = configurationMatches.Groups["config"].Captures[i].Value;
            var platform = configurationMatches.Groups["platform"].Captures[i].Value;
            if (!configurationPerGuid.TryGetValue(guid, out var configurations))
            {
                configurations = new List<ParsedProjectConfiguration>();
                configurationPerGuid.Add(guid, configurations);
            }

            configurations.Add(new(config, platform));
        }

        var state = new ParseState();
        state.nesting = new Dictionary<Guid, Guid>();
        // Dictionary.Add throws ArgumentException if the same child GUID is listed twice.
        for (var i = 0; i < nestingMatches.Groups["relationship"].Captures.Count; i++)
        {
            var parent = Guid.Parse(nestingMatches.Groups["par"].Captures[i].Value);
            var child = Guid.Parse(nestingMatches.Groups["chi"].Captures[i].Value);
            state.nesting.Add(child, parent);
        }

        state.folders = new Dictionary<Guid, string>();

        var nonFolders = new Dictionary<Guid, IProjectFile>();
        foreach (Match match in projectMatchesInFile)
        {
            var kind = Guid.Parse(match.Groups["kind"].Value);
            var name = match.Groups["name"].Value;
            var path = new NPath(match.Groups["path"].Value);
            var projectGuid = Guid.Parse(match.Groups["guid"].Value);
            // Solution folders are not projects: their names are kept only to build folder paths,
            // and they are never yielded.
            if (kind.ToString("B").Equals(VisualStudioSolution.Guids.SolutionFolder, StringComparison.InvariantCultureIgnoreCase))
            {
                state.folders.Add(projectGuid, name);
                continue;
            }

            // Configurations are de-duplicated but keep the order in which they first appear.
            var p = new ParsedProjectReference(kind, name, path, projectGuid)
            {
                // A project with no lines in the configuration section gets no configurations.
                Configurations = (configurationPerGuid.TryGetValue(projectGuid, out var configurations) ? configurations : new List<ParsedProjectConfiguration>())
                    .Distinct().Cast<IProjectConfiguration>().ToArray()
            };
            // A second Project line with the same GUID throws here.
            nonFolders.Add(projectGuid, p);
        }

        foreach (var kvp in nonFolders)
        {
            // Folders are resolved only after every line has been read, so a folder declared after
            // the projects it contains still resolves.
            yield return new ProjectAndFolder { ProjectFile = kvp.Value, Folder = ProjectFolder(kvp.Key, state) };
        }
    }

    /// <summary>
    /// Walks from child to parent and inserts each folder name at the front, so the path reads from
    /// the root down. For example, with nesting P→B and B→A, the loop inserts "B" and then "A",
    /// giving "A/B". A project that is not nested gives "". A parent missing from folders throws
    /// KeyNotFoundException.
    /// </summary>
    static string ProjectFolder(Guid guid, ParseState state)
    {
        var list = new List<string>();
        while (state.nesting.TryGetValue(guid, out var parent))
        {
            list.Insert(0, state.folders[parent]);
            guid = parent;
        }

        return string.Join("/", list);
    }
}

/// <summary>
/// Builds solution text in memory with tab indentation and CRLF line endings. NewGlobal and
/// NewGlobalSection write the opening line, raise the indent and return a handle whose disposal
/// writes the closing keyword, so using blocks nest the sections.
/// </summary>
class SlnWriter
{
    public void WriteHeader(Version visualStudioVersion)
    {
        Write("");
        Write("Microsoft Visual Studio Solution File, Format Version 12.00");
        // Writes only the major version, for example "# Visual Studio 14".
        Write($"# Visual Studio {visualStudioVersion.Major}");
        Write($"VisualStudioVersion = {visualStudioVersion}");
        Write("MinimumVisualStudioVersion = 10.0.40219.1");
    }

    public void Write(string content)
    {
        // Each line is prefixed with one tab per open section.
        for (int i = 0; i != _indent; i++)
            _sb.Append("\t");
        _sb.Append(content).Append("\r\n");
    }

    public IDisposable NewGlobal()
    {
        Write("Global");
        _indent++;
        return new RemoveIndent("EndGlobal", this);
    }

    public IDisposable NewGlobalSection(string title, string attribute)
    {
        Write("GlobalSection(" + title + ") = " + attribute);
        _indent++;
        return new RemoveIndent("EndGlobalSection", this);
    }

    class RemoveIndent : IDisposable
    {
        private string _caption;
        private SlnWriter _writer;

        public RemoveIndent(string caption, SlnWriter writer)
        {
            _caption = caption;
            _writer = writer;
        }

        /// <summary>
        /// The indent is lowered before writing, so the closing keyword sits at the same level as
        /// its opening line.
        /// </summary>
        public void Dispose()
        {
            _writer._indent--;
            _writer.Write(_caption);
        }
    }

    private StringBuilder _sb = new StringBuilder();
    private int _indent;

    public override string ToString() => _sb.ToString();
}

public class VisualStudioSolution
{
    private NPath _path;

    public IProjectsContainer Projects => _projects;
    private readonly ProjectsContainer _projects;

    public ISolutionConfigurationContainer Configurations => _configurations;
    private readonly SolutionConfigurationContainer _configurations;

    private readonly Version VisualStudioVersion;

    public Func<IProjectFile, NPath> DefaultSolutionFolderFor { get; set; }

    public VisualStudioSolution(Version visualStudioVersion = null)
    {
        _projects = new ProjectsContainer();
        _configurations = new SolutionConfigurationContainer();
        VisualStudioVersion = visualStudioVersion ?? DefaultVisualStudioVersion;
        // By default, a project's folder is its directory relative to the solution's directory, or
        // the root when it lies outside it. For example, with /w/All.gen.sln, the project
        // /w/libs/core/core.csproj gets "libs/core". This reads Path, which may itself be derived
        // from the first project.
        DefaultSolutionFolderFor = projectFile => projectFile.Path != null
            ? projectFile.Path.IsChildOf(Path.Parent) ? projectFile.Path.Parent.RelativeTo(Path.Parent) : ""
            : (NPath)"";
    }

    public NPath Path
    {
        // When no path is set, it comes from the first added project, for example
        // /w/app/app.csproj gives /w/app/app.gen.sln. With no projects, First throws
        // InvalidOperationException.
        get => _path ?? Projects.First().ProjectFile.Path.ChangeExtension(".gen.sln");
        set => _path = value;
    }

    public NPath Setup()
    {
        // Contents is computed now, so projects or configurations added after Setup do not appear
        // in the written file.
        Backend.Current.AddWriteTextAction(new WriteTextArgs{Name="VisualStudioSolution", Content = Contents(), Output = Path, Encoding = Encoding.UTF8});

        foreach (var projectAndFolder in CalculateProjects())
        {
            var projectFile = projectAndFolder.ProjectFile;
            if (!projectFile.IsGenerated)
                continue;
            projectFile.Setup();
            // Records each generated project file as a UseData dependency of the solution output.
            // Projects that are not generated, such as parsed ones, are skipped.
            Backend.Current.AddDependency(Path, projectFile.Path, DependencyKind.UseData);
        }
        return Path;
    }

    private static readonly Version DefaultVisualStudioVersion = new Version(14, 0, 24720, 0);

    /// <summary>
    /// Computed again from the folder's path string at each use. The folder Project lines and the
    /// NestedProjects entries rely on it giving the same value for the same path.
    /// </summary>
    static string GroupGuidFor(NPath path) =>
        "{" + ProjectGenerationUtils.GuidForName(((object)path).ToString()).ToString().ToUpperInvariant() + "}";

    internal static class Guids
    {
        public const string SolutionFolder = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
        public const string CSharpProject = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string CppProject = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
    }

    /// <summary>
    /// Identity is the project GUID only. Distinct keeps the first occurrence, so an explicitly
    /// added entry and its folder win over a dependency copy of the same project.
    /// </summary>
    private class ProjectGuidEqualityComparer : IEqualityComparer<ProjectAndFolder>
    {
        public bool Equals(ProjectAndFolder lhs, ProjectAndFolder rhs) => lhs.ProjectFile?.Guid == rhs.ProjectFile?.Guid;
        public int GetHashCode(ProjectAndFolder projectAndFolder) => projectAndFolder.ProjectFile.Guid.GetHashCode();
    }

    /// <summary>
    /// Depth-first, parent before its dependencies, with one processed set shared by every
    /// recursion level. The Where filter runs lazily, so a project reached earlier is skipped
    /// later. For example, if A depends on B and C, and B depends on C, the order is A, B, C, with
    /// C yielded once.
    /// </summary>
    private static IEnumerable<IProjectFile> AllRecursiveDependenciesOf(IEnumerable<IProjectFile> programs,
        HashSet<IProjectFile> processed = null)
    {
        processed = processed ?? new HashSet<IProjectFile>();

        foreach (var program in programs.Where(a => !processed.Contains(a)))
        {
            processed.Add(program);
            yield return program;
            foreach (var p in AllRecursiveDependenciesOf(program.Dependencies, processed))
                yield return p;
        }
    }

    /// <summary>
    /// Output order is header, project entries, folder entries, then a Global block with four
    /// sections. CalculateProjects runs once, so every section sees the same list.
    /// </summary>
    internal string Contents()
    {
        var writer = new SlnWriter();
        writer.WriteHeader(VisualStudioVersion);

        var projects = CalculateProjects();

        foreach (var projectAndFolder in projects)
        {
            var projectFile = projectAndFolder.ProjectFile;

            var guid = projectFile.Guid;
            var name = projectFile.Name;
            // Written relative to the solution's directory with backslashes.
            var path = projectFile.Path.RelativeTo(Path.Parent).ToString(SlashMode.Backward);
            writer.Write(
                $"Project(\"{projectFile.GuidForProjectKind}\") = \"{name}\", \"{path}\", \"{{{guid.ToString("D").ToUpperInvariant()}}}\"");
            writer.Write("EndProject");
        }

        var solutionConfigurations = _configurations.ToList();
        if (!solutionConfigurations.Any())
        {
            // With no configurations added, a single "Only" configuration picks each project's
            // first configuration and marks it for building.
            solutionConfigurations.Add(new SolutionConfiguration("Only",
                (IProjectConfiguration[] cfgs, IProjectFile projectFile) => Tuple.Create (cfgs.FirstOrDefault(), true)));
        }

        var folders = projects.Select(p => p.Folder).ToList();
        var folderParents = folders.SelectMany(f => f.AllParents());
        // Adds each folder's ancestors, so intermediate folders get entries too; for example
        // "libs/core" also brings in "libs".
        var foldersAndParents = folders.Concat(folderParents).Distinct().ToList();
        foreach (var f in foldersAndParents)
        {
            // The root is not written as a folder; projects there appear at the top of the
            // solution.
            if (f == new NPath(""))
                continue;
            var fGuid = GroupGuidFor(f);
            writer.Write(
                $"Project(\"{VisualStudioSolution.Guids.SolutionFolder}\") = \"{f.FileName}\", \"{f.FileName}\", \"{fGuid}\"");
            writer.Write("EndProject");
        }

        using (writer.NewGlobal())
        {
            using (writer.NewGlobalSection("SolutionConfigurationPlatforms", "preSolution"))
            {
                // Every solution configuration uses the single platform name "Default".
                foreach (var solutionConfiguration in solutionConfigurations)
                    writer.Write(solutionConfiguration.Name + "|Default = " + solutionConfiguration.Name + "|Default");
            }

            using (writer.NewGlobalSection("ProjectConfigurationPlatforms", "postSolution"))
            {
                foreach (var projectAndFolder in projects)
                {
                    var programFile = projectAndFolder.ProjectFile;
                    var guid = programFile.Guid;
                    foreach (var solutionConfiguration in solutionConfigurations)
                    {
                        var availableConfigurations = programFile.Configurations;
                        // Parsed projects that had no configuration lines reach this point with an
                        // empty array and throw.
                        if (availableConfigurations.Length == 0)
                            throw new ArgumentException(
                                $"{programFile.Name} has no configurations setup for Visual Studio project file");

                        // The selector returns a configuration and a build flag. When the flag is
                        // false, only ActiveCfg is written, so the project is mapped but not built
                        // in that solution configuration.
                        var (selectedConfiguration, build0) =
                            solutionConfiguration.ProgramConfigurationSelector(availableConfigurations, programFile);
                        var visualStudioProjectPlatformIdentifier =
                            programFile.VisualStudioProjectPlatformIdentifierFor(selectedConfiguration);
                        if (string.IsNullOrEmpty(visualStudioProjectPlatformIdentifier))
                            throw new ArgumentException(
                                $"ProjectFile {programFile.Path} failed to report a valid VisualStudioProjectPlatformIdentifier");
                        var suffixes = new List<string>{ "ActiveCfg" };
                        if (build0)
                            suffixes.Add("Build.0");

                        foreach (var suffix in suffixes)
                        {
                            // For example, "{GUID}.Debug|Default.ActiveCfg = Debug|x64".
                            writer.Write(
                                $"{{{guid.ToString("D").ToUpperInvariant()}}}.{solutionConfiguration.Name}|Default.{suffix} = {selectedConfiguration.Identifier}|{visualStudioProjectPlatformIdentifier}");
                        }
                    }
                }
            }

            using (writer.NewGlobalSection("SolutionProperties", "preSolution"))
            {
                writer.Write("HideSolutionNode = FALSE");
            }

            using (writer.NewGlobalSection("NestedProjects", "preSolution"))
            {
                foreach (var projectAndFolder in projects)
                {
                    var folder = projectAndFolder.Folder;
                    // Projects at the root have no parent, so no nesting line is written for them.
                    if (folder == (NPath)"")
                        continue;
                    writer.Write("{" + projectAndFolder.ProjectFile.Guid.ToString("D").ToUpperInvariant() + "} = " + GroupGuidFor(folder));
                }

                // Top-level folders stay at the root, and deeper ones are nested under their
                // parent; for example "libs/core" (depth 2) goes under "libs".
                foreach (var f in foldersAndParents)
                    if (f.Depth > 1)
                        writer.Write(GroupGuidFor(f) + " = " + GroupGuidFor(f.Parent));
            }
        }

        return writer.ToString();
    }

    /// <summary>
    /// Lists the explicitly added entries first, each with its own folder or the default. Then come
    /// the recursive dependencies of the entries added with AddDependenciesToo, run through Exclude
    /// against the container's own project files, each with the default folder. Duplicates are
    /// removed by GUID.
    /// </summary>
    private List<ProjectAndFolder> CalculateProjects()
    {
        var actualProjectFiles = _projects.Where(p => p.AddDependenciesToo).Select(p => p.ProjectFile).ToList();
        var dependencies = AllRecursiveDependenciesOf(actualProjectFiles)
            .Exclude(_projects.Select(p => p.ProjectFile));

        var projects = _projects
            .Select(p => new ProjectAndFolder { ProjectFile = p.ProjectFile, Folder = p.Folder ?? DefaultSolutionFolderFor(p.ProjectFile) })
            .Concat(dependencies.Select(d => new ProjectAndFolder { ProjectFile = d, Folder = DefaultSolutionFolderFor(d) }))
            .Distinct(new ProjectGuidEqualityComparer()).ToList();
        return projects;
    }

    /// <summary>
    /// The overloads taking a folder record it and skip dependency expansion. The overloads without
    /// one leave Folder null, so it gets the default, and set AddDependenciesToo. Entries are
    /// enumerated in the order they were added.
    /// </summary>
    private class ProjectsContainer : IProjectsContainer
    {
        private List<ProjectAndFolder> Projects { get; } = new();

        public void Add(IProjectFile projectFile, NPath folder) =>
            Projects.Add(new ProjectAndFolder { ProjectFile = projectFile, Folder = folder });

        public void Add(IHaveProjectFile haveProjectFile, NPath folder) => Add(haveProjectFile.ProjectFile, folder);

        public void Add(IProjectFile projectFile) =>
            Projects.Add(new ProjectAndFolder { ProjectFile = projectFile, AddDependenciesToo = true });

        public void Add(IHaveProjectFile haveProjectFile) => Add(haveProjectFile.ProjectFile);
        public IEnumerator<ProjectAndFolder> GetEnumerator() => Projects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

public static class ProjectsContainerExtensions
{
    /// <summary>
    /// Each file goes through the single-argument Add, so it gets dependency expansion and the
    /// default folder.
    /// </summary>
    public static void Add(this IProjectsContainer @this, IEnumerable<IProjectFile> files)
    {
        foreach (var f in files)
        {
            @this.Add(f);
        }
    }

    public static void Add(this IProjectsContainer @this, IEnumerable<IHaveProjectFile> files)
    {
        foreach (var f in files)
        {
            @this.Add(f);
        }
    }
}

public static class SolutionConfigurationContainerExtensions
{
    /// <summary>
    /// Adds the configurations one at a time, in the order they are enumerated.
    /// </summary>
    public static void Add(this ISolutionConfigurationContainer @this, IEnumerable<IProjectConfiguration> configurations)
    {
        foreach (var c in configurations)
        {
            @this.Add(c);
        }
    }

    public static void Add(this ISolutionConfigurationContainer @this, IEnumerable<SolutionConfiguration> configurations)
    {
        foreach (var c in configurations)
        {
            @this.Add(c);
        }
    }
}
