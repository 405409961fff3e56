/*
 * Builds the text of an MSBuild C# project file for one ProjectFile and its program. MakeXmlDoc
 * first adds the root Project element and a shared property group. It then adds one item group
 * holding the sources, additional files and embedded resources that every configuration has. After
 * that, each configuration gets a conditioned property group and an item group with what differs,
 * plus its references. SetBasePathSharedByAllFiles has to run before any file node is made,
 * because LinkPathFor reads the base path it stores. ProjectFileContentsFor serializes the
 * finished document to a UTF-8 string, and every element is created through MakeElement so that it
 * lands in the MSBuild namespace.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using NiceIO;
using Bee.Core;
using Bee.DotNet;
using Bee.Tools;
using Bee.VisualStudioSolution;

namespace Bee.CSharpSupport
{
    /// <summary>
    /// The builder keeps state between calls: the base path is stored in a field during MakeXmlDoc,
    /// so one instance should build one document at a time.
    /// </summary>
    public class ProjectFileContentBuilder
    {
        /// <summary>
        /// Every element gets this namespace. Elements left outside it would be written with an
        /// empty xmlns and would not be read as MSBuild elements.
        /// </summary>
        public static readonly XNamespace DefaultNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
        protected ProjectFile _projectFile;

        /// <summary>
        /// This stays null until SetBasePathSharedByAllFiles runs. LinkPathFor uses it as the root
        /// that link paths are computed against when no custom link root matches.
        /// </summary>
        private NPath _basePathSharedByAllFiles;

        public ProjectFileContentBuilder(ProjectFile projectFile)
        {
            _projectFile = projectFile;
        }

        /// <summary>
        /// Builds the XDocument, then saves it through a UTF-8 StreamWriter into memory and decodes
        /// those bytes back with UTF-8. The XML declaration and the returned string therefore agree
        /// on the encoding.
        /// </summary>
        public string ProjectFileContentsFor(NPath[] embeddedResources, NPath[] contentResources)
        {
            var projectFileDocument = MakeXmlDoc(embeddedResources, contentResources);

            using (var stream = new MemoryStream())
            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
                projectFileDocument.Save(writer);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// This is the single factory for project elements. It is virtual so that a derived builder
        /// can change how every element is created.
        /// </summary>
        internal virtual XElement MakeElement(string name, params object[] objects)
        {
            return new XElement(DefaultNamespace + name, objects);
        }

        /// <summary>
        /// Duplicate configurations are removed so that no conditioned group is written twice. An
        /// empty list becomes the program's default configuration, so later code that calls First
        /// on per-configuration lists always has at least one entry.
        /// </summary>
        protected CSharpProgramConfiguration[] GetProjectConfigsOrDefault()
        {
            var configs = _projectFile.ConfigurationsForProgram.Distinct().ToArray();
            if (!configs.Any())
                configs = new[] {CSharpProgram.DefaultConfig};
            return configs;
        }

        /// <summary>
        /// Flattens the source groups of all the given configurations into plain file paths. A file
        /// used by several configurations can therefore appear more than once.
        /// </summary>
        protected IEnumerable<NPath> GetProjectSourcesForConfigs(CSharpProgramConfiguration[] configs)
        {
            return CSharpProgram.SourcesIn(GetProjectSourcesGroupsForConfigs(configs));
        }

        protected IEnumerable<OneOrMoreFiles> GetProjectSourcesGroupsForConfigs(CSharpProgramConfiguration[] configs)
        {
            return configs.SelectMany(c => _projectFile.Program.Sources.For(c));
        }

        protected IEnumerable<EmbeddedResource> GetProjectEmbeddedResourcesForConfigs(CSharpProgramConfiguration[] configs)
        {
            return configs.SelectMany(c => _projectFile.Program.Resources.For(c));
        }

        /// <summary>
        /// Collects every source, additional file and embedded resource path across the
        /// configurations and stores their common ancestor directory. If all of these lists are
        /// empty, FindBasePathSharedByAllFiles receives an empty array and its First call throws.
        /// </summary>
        protected void SetBasePathSharedByAllFiles(CSharpProgramConfiguration[] configs)
        {
            var allSources = GetProjectSourcesForConfigs(configs);
            var allResourceNPaths = GetProjectEmbeddedResourcesForConfigs(configs).Select(e => e.PathToEmbed);

            _basePathSharedByAllFiles = FindBasePathSharedByAllFiles(
                allSources.Concat(_projectFile.AdditionalFiles).Concat(allResourceNPaths).ToArray());
        }

        /// <summary>
        /// The order of additions matters. The common props import comes first, then properties and
        /// items, then the CSharp targets import, and last the targets that redefine imported ones.
        /// In MSBuild, a target defined later replaces an earlier target with the same name.
        /// </summary>
        protected virtual XDocument MakeXmlDoc(NPath[] externallyProvidedEmbeddedResourcesFiles, NPath[] externallyProvidedContentResources)
        {
            var document = new XDocument(new XDeclaration("1.0", "UTF-8", null) /*no standalone attribute*/);
            var projectNode = MakeElement("Project",
                new XAttribute("ToolsVersion", "14.0"),
                new XAttribute("DefaultTargets", "Build"));
            document.Add(projectNode);

            projectNode.Add(MakeElement("Import",
                new XAttribute("Project", @"$(MSBuildExtensionsPath)\$(MSBuildToolsVersion)\Microsoft.Common.props"),
                new XAttribute("Condition", @"Exists('$(MSBuildExtensionsPath)\$(MSBuildToolsVersion)\Microsoft.Common.props')")));

            // OutputType parses as (FileName test ?? Path test) ? Exe : Library. The program's
            // FileName is checked first, and its Path file name is checked only when FileName is
            // null. For example, "tool.exe" gives Exe and "lib.dll" gives Library. ProjectGuid is
            // written braced and upper case, for example {0A1B...}.
            var propertyGroup = MakeElement("PropertyGroup",
                MakeElement("Configuration",
                    new XAttribute("Condition", " '$(Configuration)' == '' "),
                    "Debug"),
                MakeElement("Platform",
                    new XAttribute("Condition", " '$(Platform)' == '' "),
                    "AnyCPU"),
                MakeElement("ProjectGuid", "{" + _projectFile.Guid.ToString("D").ToUpperInvariant() + "}"),
                MakeElement("OutputType", _projectFile.Program.FileName?.EndsWithOrdinal("exe") ?? _projectFile.Program.Path.FileName.EndsWithOrdinal("exe") ? "Exe" : "Library"),
                MakeElement("RootNamespace", _projectFile.RootNameSpace ?? _projectFile.Name),
                MakeElement("AssemblyName", _projectFile.Name),
                MakeElement("FileAlignment", 512),
                MakeElement("AutoGenerateBindingRedirects", true),
                MakeElement("LangVersion", _projectFile.Program.LanguageVersion)
            );

            //Additional properties
            foreach (var property in _projectFile.AdditionalProperties)
                propertyGroup.Add(MakeElement(property.Key, property.Value));

            // Additional properties are appended after the fixed ones inside the same group, so an
            // additional property with the same name as a fixed one is listed after it.
            projectNode.Add(propertyGroup);

            // The base path must be set here, before any FileNodeFor call below, because link
            // paths for files outside the project directory depend on it.
            var configs = GetProjectConfigsOrDefault();
            SetBasePathSharedByAllFiles(configs);

            var sourcePathsPerConfig = configs.Select(c => _projectFile.Program.Sources.For(c)).ToList();
            var embedResourcePathsPerConfig = configs.Select(c => _projectFile.Program.Resources.For(c)).ToList();

            // Items that every configuration shares go into one unconditioned ItemGroup. Each
            // configuration's own group later receives only what is missing from these sets.
            var filesPresentInAllConfigs = FilesPresentInAllConfigsFor(sourcePathsPerConfig);
            var resourcesPresentInAllConfig = EmbeddedResourcePresentInAllConfigsFor(embedResourcePathsPerConfig);

            //Additional files
            var additionalFilesNode = _projectFile.AdditionalFiles.Select(f => FileNodeFor(f, "None"));
            var embeddedResourcePresentInAllConfigsNodes = resourcesPresentInAllConfig.Select(EmbeddedResourceNodeFor);

            var allSourceNodes = filesPresentInAllConfigs.SelectMany(f => FileNodesFor(f, true));

            // When every configuration yields the same config file, it is written once here.
            // Otherwise the flag passed below makes each configuration write its own config file.
            var configFilePresentInAllConfigs = ConfigFilePresentInAllConfigs(configs);
            if (configFilePresentInAllConfigs != null)
                additionalFilesNode = additionalFilesNode.Append(FileNodeFor(configFilePresentInAllConfigs, "None")).ToArray();

            var itemGroup = MakeElement("ItemGroup", allSourceNodes.Concat(additionalFilesNode).Concat(embeddedResourcePresentInAllConfigsNodes));

            projectNode.Add(itemGroup);

            foreach (var config in configs)
            {
                // Each call appends to projectNode, so the per-configuration property and item
                // groups follow the shared item group in configuration order.
                PropertyGroupForConfiguration(projectNode, config, externallyProvidedEmbeddedResourcesFiles, filesPresentInAllConfigs, resourcesPresentInAllConfig, configFilePresentInAllConfigs == null);
            }

            if (_projectFile.Program.ApplicationManifest != null)
            {
                // The manifest path is made relative to the project directory. It is written both
                // as the ApplicationManifest property and as a None item.
                var manifestPath = GetRelativeProjectPath(_projectFile.Program.ApplicationManifest).ToString(SlashMode.Forward);
                projectNode.Add(MakeElement("PropertyGroup",
                        MakeElement("ApplicationManifest", manifestPath)));
                projectNode.Add(MakeElement("ItemGroup",
                        MakeElement("None",
                            new XAttribute("Include", manifestPath))));
            }

            projectNode.Add(MakeElement("Import", new XAttribute("Project", @"$(MSBuildToolsPath)\Microsoft.CSharp.targets")));

            // This is placed after the CSharp targets import, so this empty definition replaces
            // the imported target of the same name. As a result, the moniker attribute is not
            // generated during the build.
            projectNode.Add(MakeElement("Target", new XAttribute("Name", "GenerateTargetFrameworkMonikerAttribute")));

            // When redirection is on, the imported Build target is replaced with one that runs the
            // per-configuration BEEBUILDCOMMAND. DependsOnTargets is empty, so none of the
            // standard build chain runs. The Exec runs only when BEE_USE_EMPTY_BUILD is 'false',
            // which happens only for a configuration that has a build command.
            if (_projectFile.RedirectMSBuildBuildTargetToBee)
            {
                var buildCommandExec = MakeElement("Exec",
                    new XAttribute("Command", "$(BEEBUILDCOMMAND)"),
                    new XAttribute("WorkingDirectory", "$(BEEBUILDWORKINGDIR)"),
                    new XAttribute("Condition", " '$(BEE_USE_EMPTY_BUILD)' == 'false' "));

                var buildTarget = MakeElement("Target",
                    new XAttribute("Name", "Build"),
                    new XAttribute("Outputs", "$(BEEOUTPUTDIRECTORY)"),
                    new XAttribute("DependsOnTargets", ""),
                    buildCommandExec);

                projectNode.Add(buildTarget);
            }

            if (_projectFile.Program.CsProjBuildEvents != null)
            {
                // The build-events text can hold several top-level elements, so it is wrapped in a
                // temporary root to parse as one fragment. Every node is moved into the MSBuild
                // namespace, and only the wrapper's children are added, never the temp element
                // itself.
                var buildEventsXml = XElement.Parse($"<temp>{_projectFile.Program.CsProjBuildEvents}</temp>");
                foreach (var node in buildEventsXml.DescendantsAndSelf())
                    node.Name = DefaultNamespace + node.Name.ToString();
                projectNode.Add(buildEventsXml.Elements());
            }

            return document;
        }

        /// <summary>
        /// Starts at the parent of the first file and climbs one level each time a file is not
        /// under the current directory. For example, a/b/x.cs and a/c/y.cs give a/b first and then
        /// a. If the climb reaches an empty parent, the empty path is returned. An empty array
        /// makes First throw.
        /// </summary>
        internal static NPath FindBasePathSharedByAllFiles(NPath[] allFiles)
        {
            var base_path = allFiles.First().Parent;
            foreach (var file in allFiles)
            {
                while (!file.IsChildOf(base_path))
                {
                    var parent = base_path.Parent;
                    if (parent == (NPath)"")
                        return (NPath)"";
                    base_path = parent;
                }
            }

            return base_path;
        }

        /// <summary>
        /// Intersects the source groups of all configurations, which needs at least one list. For
        /// example, Debug {A, B} and Release {B, C} give {B}. The result depends on how
        /// OneOrMoreFiles defines equality.
        /// </summary>
        protected static HashSet<OneOrMoreFiles> FilesPresentInAllConfigsFor(List<IEnumerable<OneOrMoreFiles>> provideFilesForConfigs)
        {
            var filesPresentInAllConfigs = new HashSet<OneOrMoreFiles>(provideFilesForConfigs.First());
            foreach (var config_files in provideFilesForConfigs.Skip(1))
                filesPresentInAllConfigs.IntersectWith(config_files);
            return filesPresentInAllConfigs;
        }

        /// <summary>
        /// This uses the same intersection as for sources, applied to embedded resources. Resources
        /// match according to EmbeddedResource equality, so a resource must compare equal in every
        /// configuration to be shared.
        /// </summary>
        protected static HashSet<EmbeddedResource> EmbeddedResourcePresentInAllConfigsFor(List<IEnumerable<EmbeddedResource>> embedResourceForConfigs)
        {
            var filesPresentInAllConfigs = new HashSet<EmbeddedResource>(embedResourceForConfigs.First());
            foreach (var config_files in embedResourceForConfigs.Skip(1))
                filesPresentInAllConfigs.IntersectWith(config_files);
            return filesPresentInAllConfigs;
        }

        /// <summary>
        /// Keeps the path seen last and returns null as soon as a path differs from an earlier
        /// non-null one. For example, Debug app.config and Release app.config give app.config,
        /// while Debug a.config and Release b.config give null.
        /// </summary>
        private NPath ConfigFilePresentInAllConfigs(IEnumerable<CSharpProgramConfiguration> configs)
        {
            NPath configFile = null;
            foreach (var config in configs)
            {
                var configPath = _projectFile.Program.ConfigFile.For(config);
                if (configFile != null && configFile != configPath)
                    return null;
                configFile = configPath;
            }

            return configFile;
        }

        private void PropertyGroupForConfiguration(XElement projectNode, CSharpProgramConfiguration configuration, NPath[] externallyProvidedEmbeddedResourcesFiles,
            HashSet<OneOrMoreFiles> filesPresentInAllConfigs, HashSet<EmbeddedResource> resourcesPresentInAllConfig, bool configFileIsPerConfig)
        {
            // Only the Debug code-gen counts as debug. In that case DebugType is full and Optimize
            // is false. Any other code-gen gives pdbonly and true. DebugSymbols is written as true
            // either way.
            var debugSymbols = configuration.CodeGen == CSharpCodeGen.Debug;
            var outputpath = OutputPathFor(configuration).RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Forward);

            // PlatformTarget is x64 or x86 for those architectures and AnyCPU for anything else,
            // including a null architecture. Prefer32Bit treats a null architecture as x64, so it
            // is false.
            var platform = "AnyCPU";
            if (configuration.Architecture is x64Architecture)
                platform = "x64";
            if (configuration.Architecture is x86Architecture)
                platform = "x86";

            // Warning numbers are padded to four digits and joined with semicolons. For example,
            // 618 and 1591 become "0618;1591".
            var projectNodeForPropertyGroup = MakeElement("PropertyGroup",  //One per config is the convention for msproj files.
                ConditionFor(configuration),
                MakeElement("PlatformTarget", platform),
                MakeElement("DebugSymbols", "true"),
                MakeElement("DebugType", debugSymbols ? "full" : "pdbonly"),
                MakeElement("Optimize", !debugSymbols),
                MakeElement("OutputPath", outputpath),
                MakeElement("DefineConstants", _projectFile.Program.Defines.For(configuration).SeparateWith(";")),
                MakeElement("ErrorReport", "prompt"),
                MakeElement("WarningLevel", "4"),
                MakeElement("TreatWarningsAsErrors", _projectFile.Program.WarningsAsErrors),
                MakeElement("WarningsNotAsErrors", _projectFile.Program.WarningsNotAsErrors.Select(w => $"{w:D4}").SeparateWith(";")),
                MakeElement("NoWarn", IgnoredWarningsFor(configuration).Select(w => $"{w:D4}").SeparateWith(";")),
                MakeElement("AllowUnsafeBlocks", _projectFile.Program.Unsafe),
                MakeElement("Prefer32Bit", (configuration.Architecture ?? new x64Architecture()).Bits == 32 ? "true" : "false"));

            // The start info, when one exists for this configuration, adds its own properties into
            // this same group through the builder passed to it.
            _projectFile.StartInfo.For(configuration)?.AddMSBuildPropertiesTo(this, projectNodeForPropertyGroup);

            var framework = _projectFile.Program.Framework.For(configuration);

            // Without a framework, the standard library and implicit assembly references are
            // switched off, and the runtime metadata version has to be given explicitly.
            if (framework is FrameworkNone)
            {
                projectNodeForPropertyGroup.Add(MakeElement("NoStdLib", "true"));
                projectNodeForPropertyGroup.Add(MakeElement("AddAdditionalExplicitAssemblyReferences", "false"));
                projectNodeForPropertyGroup.Add(MakeElement("RuntimeMetadataVersion", "v4.0.30319"));
            }
            projectNodeForPropertyGroup.Add(MakeElement("TargetFrameworkVersion", "v" + framework.MsBuildName));

            // The documentation file sits beside the output with its extension changed. For
            // example, out/Foo.dll gives out/Foo.xml, written relative to the project directory.
            if (_projectFile.Program.GenerateXmlDoc != XmlDocMode.Disabled)
                projectNodeForPropertyGroup.Add(MakeElement(
                    "DocumentationFile",
                    OutputPathFor(configuration).ChangeExtension("xml").RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Forward)));

            // BEE_USE_EMPTY_BUILD is written for every configuration, so the Exec condition in the
            // Build target always has a value. The command, working directory and output directory
            // are written only when a build command exists.
            if (_projectFile.RedirectMSBuildBuildTargetToBee)
            {
                var buildCommandForConfig = _projectFile.BuildCommand.For(configuration);
                projectNodeForPropertyGroup.Add(
                    MakeElement("BEE_USE_EMPTY_BUILD", buildCommandForConfig == null ? "true" : "false"));
                if (buildCommandForConfig != null)
                {
                    projectNodeForPropertyGroup.Add(MakeElement("BEEBUILDCOMMAND",
                        $"{buildCommandForConfig.Executable.ToString(SlashMode.Native)} {buildCommandForConfig.Arguments}"));
                    projectNodeForPropertyGroup.Add(MakeElement("BEEBUILDWORKINGDIR",
                        buildCommandForConfig.WorkingDirectory?.ToString(SlashMode.Native) ?? string.Empty));
                    projectNodeForPropertyGroup.Add(MakeElement("BEEOUTPUTDIRECTORY",
                        OutputPathFor(configuration).ToString(SlashMode.Native)));
                }
            }

            // A relative intermediate path is re-expressed relative to the project file's
            // directory before it is written. A null path leaves the property out, so MSBuild's
            // own default applies.
            var intermediateOutputPath = _projectFile.IntermediateOutputPath.For((IProjectConfiguration) configuration);
            if (intermediateOutputPath != null)
            {
                if (intermediateOutputPath.IsRelative)
                    intermediateOutputPath = intermediateOutputPath.RelativeTo(_projectFile.Path.Parent);
                projectNodeForPropertyGroup.Add(MakeElement("IntermediateOutputPath",
                    intermediateOutputPath.ToString(SlashMode.Forward)));
            }

            projectNode.Add(projectNodeForPropertyGroup);

            //references
            var references_to_add = framework.ReferenceAssemblies.Where(r => !r.Path.ToString().Contains("Facades/")).Select(a => a.Path.FileNameWithoutExtension).ToArray();

            var assembliesToReference = _projectFile.DotNetAssembliesToReferenceFor(configuration)
                .Select(a => a.ReferenceAssemblyPath ?? a.Path).ToArray();
            var itemGroupForReferences = MakeElement("ItemGroup", ConditionFor(configuration));

            // Resources passed in from outside count as belonging to this configuration. Because
            // they are never part of the shared set, they are written in every configuration's
            // group.
            var resourcesForConfig = _projectFile.Program.Resources.For(configuration).Concat(
                externallyProvidedEmbeddedResourcesFiles.Select(e => new EmbeddedResource { PathToEmbed = e })).ToArray();

            var sourcesForConfig = _projectFile.Program.Sources.For(configuration);

            // Only sources missing from the shared set are added here, so a file shared by all
            // configurations is not listed twice.
            foreach (var sourceNode in sourcesForConfig.Where(s => !filesPresentInAllConfigs.Contains(s)))
                itemGroupForReferences.Add(FileNodesFor(sourceNode, true));

            if (configFileIsPerConfig)
            {
                var configFilePath = _projectFile.Program.ConfigFile.For(configuration);
                if (configFilePath != null)
                    itemGroupForReferences.Add(FileNodeFor(configFilePath, "None"));
            }

            // Except removes the shared resources and also drops duplicates within this
            // configuration's list.
            itemGroupForReferences.Add(resourcesForConfig.Except(resourcesPresentInAllConfig).Select(EmbeddedResourceNodeFor));

            foreach (var assembly in references_to_add)
                itemGroupForReferences.Add(MakeElement(
                    "Reference", new XAttribute("Include", assembly)));

            // A plain assembly is referenced by its file name and a HintPath relative to the
            // project directory. Where a reference assembly path exists, it is used instead of the
            // implementation path.
            foreach (var assemblyWindowsPath in assembliesToReference.Distinct())
                itemGroupForReferences.Add(MakeElement(
                    "Reference", new XAttribute("Include", assemblyWindowsPath.FileNameWithoutExtension),
                    MakeElement("HintPath", assemblyWindowsPath.ResolveWithFileSystem().RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Forward))));

            // Programs with the same project file path collapse into a single ProjectReference.
            // The Name falls back to the FileName when Path is null.
            foreach (var dependency in _projectFile.CSharpProgramsToReferenceByCSProjFor(configuration).DistinctBy(p => p.ProjectFilePath))
            {
                var referenceNode = MakeElement("ProjectReference", new XAttribute("Include",
                    dependency.ProjectFile.Path.RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Forward)));

                referenceNode.Add(MakeElement("Project", "{" + dependency.ProjectFile.Guid.ToString("D").ToUpperInvariant() + "}"));
                referenceNode.Add(MakeElement("Name", dependency.Path?.FileNameWithoutExtension ?? new NPath(dependency.FileName).FileNameWithoutExtension));
                itemGroupForReferences.Add(referenceNode);
            }

            // Externally supplied project files are referenced by their own path, GUID and name
            // rather than through a program.
            foreach (var reference in _projectFile.Program.References.For(configuration).OfType<CSharpProjectFileReference>())
            {
                var referenceNode = MakeElement("ProjectReference", new XAttribute("Include",
                    reference.Path.ResolveWithFileSystem().RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Forward)));

                referenceNode.Add(MakeElement("Project", "{" + reference.Guid.ToString("D").ToUpperInvariant() + "}"));
                referenceNode.Add(MakeElement("Name", reference.Name));
                itemGroupForReferences.Add(referenceNode);
            }
            projectNode.Add(itemGroupForReferences);
        }

        /// <summary>
        /// The explicit Link is passed on, so FileNodeFor writes a Link element for it even when
        /// the file lies inside the project directory. LogicalName is written only when an
        /// identifier is set.
        /// </summary>
        private XElement EmbeddedResourceNodeFor(EmbeddedResource embeddedResource)
        {
            var resourceNode = FileNodeFor(embeddedResource.PathToEmbed, "EmbeddedResource", embeddedResource.Link);
            if (embeddedResource.Identifier != null)
                resourceNode.Add(MakeElement("LogicalName", embeddedResource.Identifier));
            return resourceNode;
        }

        /// <summary>
        /// Gives the path relative to the project file's directory, in the form used for the
        /// manifest include and property.
        /// </summary>
        private NPath GetRelativeProjectPath(NPath path)
        {
            var absolutePath = path;
            if (!absolutePath.IsRelative)
                absolutePath = absolutePath.RelativeTo(NPath.CurrentDirectory);
            return absolutePath.RelativeTo(_projectFile.Path.Parent);
        }

        /// <summary>
        /// The condition always pairs the configuration identifier with AnyCPU, whatever
        /// PlatformTarget is written. For example, Debug gives " '$(Configuration)|$(Platform)' ==
        /// 'Debug|AnyCPU' ".
        /// </summary>
        protected static XAttribute ConditionFor(CSharpProgramConfiguration configuration)
        {
            return new XAttribute("Condition", $" '$(Configuration)|$(Platform)' == '{configuration.Identifier}|AnyCPU' ");
        }

        /// <summary>
        /// Only the PermittedButNotRequired mode adds the extra warning. Disabled and every other
        /// mode return the configured list unchanged.
        /// </summary>
        IEnumerable<int> IgnoredWarningsFor(CSharpProgramConfiguration configuration)
        {
            var ignoredWarningsFor = _projectFile.Program.IgnoredWarnings.For(configuration);

            if (_projectFile.Program.GenerateXmlDoc != XmlDocMode.PermittedButNotRequired)
                return ignoredWarningsFor;

            return ignoredWarningsFor.Append(1591); //don't complain about undocumented public field/methods.
        }

        /// <summary>
        /// An explicit per-configuration output path wins over the program's artifacts path.
        /// </summary>
        NPath OutputPathFor(CSharpProgramConfiguration config)
        {
            return _projectFile.OutputPath.For(config) ?? _projectFile.Program.ArtifactsPathFor(config);
        }

        /// <summary>
        /// Custom MSBuild elements from the file group take precedence. Only when they return null
        /// is one node made per file, with .cs files marked Compile if compileIfCsFile is true and
        /// everything else marked None.
        /// </summary>
        IEnumerable<XElement> FileNodesFor(OneOrMoreFiles oneOrMoreFiles, bool compileIfCsFile)
        {
            return oneOrMoreFiles.CustomMSBuildElements(_projectFile.Path.Parent) ??
                   (from file in oneOrMoreFiles.GetFiles()
                       select FileNodeFor(file, compileIfCsFile && file.HasExtension(".cs") ? "Compile" : "None"));
        }

        /// <summary>
        /// Include is always relative to the project file's directory. A Link element is added when
        /// the file lies outside that directory or when a link was given. A link beginning with
        /// ".." throws InvalidOperationException.
        /// </summary>
        protected XElement FileNodeFor(NPath file, string action, NPath specificLink = null)
        {
            var absolutePath = file.ResolveWithFileSystem();  //We must make it absolute. Even though "Include" in the project file is relative, XML
                                                              //intellisense will only work if the path it is pointing to is absolute.
            if (!absolutePath.IsRelative)
                absolutePath = absolutePath.RelativeTo(NPath.CurrentDirectory);

            var includePath = absolutePath.RelativeTo(_projectFile.Path.Parent);

            var fileNode = MakeElement(action, new XAttribute("Include", includePath.ToString(SlashMode.Forward)));

            if (!absolutePath.IsChildOf(_projectFile.Path.Parent) || specificLink != null)
            {
                var link = specificLink ?? LinkPathFor(absolutePath);

                if (link.ToString(SlashMode.Forward).StartsWithOrdinal(".."))
                    throw new InvalidOperationException($"Link element {link} starts with .. which is invalid.");
                fileNode.Add(MakeElement("Link", link.ToString(SlashMode.Forward)));
            }

            return fileNode;
        }

        /// <summary>
        /// The first custom link root that contains the file wins. For example, the root
        /// (/repo/ext, External) maps /repo/ext/lib/x.cs to External/lib/x.cs. Otherwise, the path
        /// relative to the shared base path is used.
        /// </summary>
        private NPath LinkPathFor(NPath src)
        {
            var first = _projectFile._customLinkRoots.FirstOrDefault(t => src.IsChildOf(t.Item1));
            if (first != null)
                return first.Item2.Combine(src.RelativeTo(first.Item1));
            return src.RelativeTo(_basePathSharedByAllFiles);
        }
    }
}
