/*
 * Builds a makefile-style .vcxproj and its .filters file for one NativeProgram, so Visual Studio
 * can browse it while the build commands run outside MSBuild's compiler. The constructor gathers
 * and sorts the file list once. AddProjectConfiguration then records each configuration with an
 * optional built program. DeployTo must come last: it throws if no configuration was added, and it
 * queues both files as text-write actions on the current backend. Each buildable configuration
 * gets a ProjectConfiguration entry and a conditional property group holding its build commands,
 * defines, include paths and output folders.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using Bee.Tools;
using JetBrains.Annotations;
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Bee.ProjectGeneration.VisualStudio
{
    public class VisualStudioNativeProjectFileBuilder
    {
        /// <summary>
        /// MSBuild XML namespace applied to every element in both generated files.
        /// </summary>
        static readonly XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// Sorted, duplicate-free files listed in both the project and the filters file; fixed once
        /// the constructor has run.
        /// </summary>
        private readonly NPath[] _sourceFiles;

        /// <summary>
        /// Maps each added configuration to its built program, which may be null; the keys decide
        /// which configurations appear in the project.
        /// </summary>
        private readonly Dictionary<NativeProgramConfiguration, BuiltNativeProgram> _configsToSetup =
            new Dictionary<NativeProgramConfiguration, BuiltNativeProgram>();

        public NativeProgram NativeProgram { get; }

        public VisualStudioNativeProjectFileBuilder([NotNull] NativeProgram nativeProgram, IEnumerable<NPath> extraSourceFiles = null)
        {
            NativeProgram = nativeProgram ?? throw new ArgumentNullException(nameof(nativeProgram));
            var programSources = nativeProgram.Sources.ForAny().ToList();
            // Program sources and the sources of libraries built in AllObjectFiles mode go into
            // one set, so a file reached both ways is listed once.
            var all = new HashSet<NPath>(programSources.SelectMany(ProjectGenerationUtils.SourcePathToFiles));
            // Only NativeProgramAsLibrary entries whose BuildMode is AllObjectFiles contribute
            // sources; other libraries add nothing.
            all.UnionWith(nativeProgram.Libraries.ForAny().OfType<NativeProgramAsLibrary>()
                .Where(s => s.BuildMode == NativeProgramLibraryBuildMode.AllObjectFiles)
                .SelectMany(s => s.Library.Sources.ForAny())
                .SelectMany(ProjectGenerationUtils.SourcePathToFiles));

            if (extraSourceFiles != null)
                all.UnionWith(extraSourceFiles);
            _sourceFiles = all.ToArray();
            // Sorting makes file order, and so the generated XML, independent of HashSet iteration
            // order.
            Array.Sort(_sourceFiles);
        }

        public VisualStudioNativeProjectFileBuilder AddProjectConfiguration(NativeProgramConfiguration configuration,
            BuiltNativeProgram debugTargetForThisConfig = null)
        {
            // Adding a configuration again is allowed only with the same debug target, compared
            // with !=. For example, adding config A with null twice does nothing, but adding it
            // with null and then with a program throws.
            if (_configsToSetup.TryGetValue(configuration, out var debugTarget))
            {
                if (debugTarget != debugTargetForThisConfig)
                    throw new InvalidOperationException("Cannot set up a project configuration twice with different debug target info.");
                return this;
            }

            _configsToSetup[configuration] = debugTargetForThisConfig;

            return this;
        }

        public VisualStudioNativeProjectFile DeployTo(NPath targetPath, bool dontPutFilesFromParentDirsIntoFolders = true, bool filtersRelativeToBeeRoot = true)
        {
            if (!_configsToSetup.Any())
                throw new InvalidOperationException("Cannot deploy a project file that has not had any project configurations set up.");

            // The filters file sits beside the project, named by appending .filters; e.g.
            // foo.vcxproj gives foo.vcxproj.filters.
            var filtersFilePath = targetPath + ".filters";
            Backend.Current.AddWriteTextAction(filtersFilePath, FilterFileContents(targetPath, dontPutFilesFromParentDirsIntoFolders, filtersRelativeToBeeRoot).ToString());
            Backend.Current.AddWriteTextAction(targetPath, Contents(targetPath).ToString());
            // The order-only dependency makes the filters file get produced before the project
            // file, without filter changes counting as a reason to rewrite the project.
            Backend.Current.AddDependency(targetPath, filtersFilePath, DependencyKind.Orderonly);

            // The descriptor gets an empty GUID here, so it derives its GUID from the program
            // name, matching the ProjectGUID written by Contents.
            return new VisualStudioNativeProjectFile(targetPath, NativeProgram.Name, _configsToSetup.Keys);
        }

        private XDocument FilterFileContents(NPath targetPath, bool dontPutFilesFromParentDirsInFolders, bool filtersRelativeToBeeRoot)
        {
            // Item paths are relative to the project folder, while filter folders are relative to
            // rootDir; both arrays share indexes with _sourceFiles.
            var sourceFiles = _sourceFiles.Select(s => s.RelativeTo(targetPath.Parent)).ToArray();
            var rootDir = filtersRelativeToBeeRoot ? NPath.CurrentDirectory : targetPath.Parent;
            var relativeFilterPaths = _sourceFiles.Select(s => s.RelativeTo(rootDir)).ToArray();
            // Every ancestor folder of each file becomes a filter, deduplicated; Depth > 0 drops
            // the empty root. E.g. src/a/b.c adds src/a and src.
            var relativeFilterDirectories = relativeFilterPaths.SelectMany(p => p.RecursiveParents).Distinct().Where(p => p.Depth > 0);
            if (dontPutFilesFromParentDirsInFolders)
            {
                // A folder path containing .. lies above rootDir, so it is dropped and such files
                // show ungrouped.
                relativeFilterDirectories = relativeFilterDirectories.Where(dir => !dir.ToString().Contains(".."));
            }

            var filtersItemGroup = new XElement(ns + "ItemGroup",
                relativeFilterDirectories.Select(dir => new XElement(ns + "Filter",
                    new XAttribute("Include", dir.ToString(SlashMode.Backward)))));
            var filesItemGroup = new XElement(ns + "ItemGroup",
                sourceFiles.Select((sourceFile, index) =>
                {
                    var sourceFileElement = new XElement(ns + (sourceFile.HasExtension("natvis") ? "Natvis" : "None"),
                        new XAttribute("Include", sourceFile.ToString(SlashMode.Backward)));
                    // A file gets a Filter child unless grouping of parent directories is off and
                    // its folder contains ..; this mirrors the folder check above, so items only
                    // name filters that were emitted.
                    if (!dontPutFilesFromParentDirsInFolders || !relativeFilterPaths[index].Parent.ToString().Contains(".."))
                    {
                        sourceFileElement.Add(new XElement(ns + "Filter",
                            relativeFilterPaths[index].Parent.ToString(SlashMode.Backward)));
                    }

                    return sourceFileElement;
                }));

            var xml =
                new XDocument(
                    new XElement(ns + "Project",
                        new XAttribute("ToolsVersion", "4.0"),
                        filtersItemGroup,
                        filesItemGroup));
            return xml;
        }

        private XDocument Contents(NPath targetPath)
        {
            var projectFolder = targetPath.Parent;
            var projectConfigurationItemGroups = new List<XElement>();
            var propertyGroups = new List<XElement>();
            // Configurations whose toolchain cannot build get neither a ProjectConfiguration entry
            // nor a property group.
            foreach (var config in _configsToSetup.Keys.Where(c => c.ToolChain.CanBuild))
            {
                var visualStudioPlatformId = VisualStudioNativeProjectFile.PlatformIdentifierFor(config.Platform, config.ToolChain.Architecture);
                var cfgVisualStudioName = config.Identifier;

                // The Include key is Configuration|Platform; e.g. identifier debug on Windows x64
                // gives debug|x64. GetPropertyGroupForConfig builds its Condition from the same
                // pair.
                projectConfigurationItemGroups.Add(new XElement(ns + "ProjectConfiguration",
                    new XAttribute("Include",
                        cfgVisualStudioName + "|" + visualStudioPlatformId),
                    new XElement(ns + "Configuration", cfgVisualStudioName),
                    new XElement(ns + "Platform", visualStudioPlatformId)));

                propertyGroups.Add(GetPropertyGroupForConfig(config, cfgVisualStudioName, visualStudioPlatformId, projectFolder));
            }

            // Items are split only by kind here; folder grouping lives in the separate .filters
            // file.
            var sources = _sourceFiles.Where(f => f.Extension != "natvis")
                    .Select(f => new XElement(ns + "None", new XAttribute("Include", f.RelativeTo(projectFolder).ToString(SlashMode.Backward))))
                .ToList();

            var natvisFiles = _sourceFiles.Where(f => f.Extension == "natvis")
                .Select(f => new XElement(ns + "Natvis", new XAttribute("Include", f.RelativeTo(projectFolder).ToString(SlashMode.Backward))))
                .ToList();

            // The MakeFileProj keyword and the per-config Makefile type make Visual Studio run the
            // given commands instead of compiling. The toolset is v141 when any installed MSVC has
            // major version 15, otherwise v140. The property groups sit between Default.props and
            // Cpp.props, as in the usual vcxproj layout.
            var vcxProj = new XDocument(
                new XElement(ns + "Project",
                    new XAttribute("DefaultTargets", "Build"),
                    new XAttribute("ToolsVersion", "15.0"),
                    new XElement(ns + "ItemGroup",
                        new XAttribute("Label", "ProjectConfigurations"),
                        projectConfigurationItemGroups
                    ),
                    new XElement(ns + "PropertyGroup", new XAttribute("Label", "Globals"),
                        new XElement(ns + "VCProjectVersion", "15.0"),
                        new XElement(ns + "ProjectGUID", ProjectGenerationUtils.GuidForName(NativeProgram.Name)),
                        new XElement(ns + "Keyword", "MakeFileProj"),
                        new XElement(ns + "ProjectName", NativeProgram.Name),
                        new XElement(ns + "PlatformToolset",
                            MsvcInstallation.Locator.SystemInstalledSdks
                                .OrderByDescending(i => i.Version)
                                .FirstOrDefault(i => i.Version.Major == 15 && i.Version.Minor >= 0) != null ? "v141" : "v140")
                    ),
                    new XElement(ns + "Import", new XAttribute("Project", "$(VCTargetsPath)\\Microsoft.Cpp.Default.props")),
                    propertyGroups,
                    new XElement(ns + "Import", new XAttribute("Project", "$(VCTargetsPath)\\Microsoft.Cpp.props")),
                    new XElement(ns + "ItemGroup", sources),
                    new XElement(ns + "ItemGroup", natvisFiles),
                    new XElement(ns + "Import", new XAttribute("Project", "$(VCTargetsPath)\\Microsoft.cpp.targets"))
                )
            );

            return vcxProj;
        }

        private XElement GetPropertyGroupForConfig(NativeProgramConfiguration config, string cfgVS, string cfgPlatform, NPath projectFolder)
        {
            // Stays empty unless WinRT extensions are on for this configuration.
            string forcedNetAssemblyReferences = "";
            string additionalOptions = "/Zc:__cplusplus"; // Get __cplusplus to work, even in the editor's intellisense.

            // With WinRT on, the SDK metadata paths and the program's WinRT assemblies are joined
            // as a semicolon-terminated list, and /ZW with C++17 replaces the default options.
            if (NativeProgram.WinRTExtensions.For(config))
            {
                // The cast requires a VisualStudioToolchain here; any other toolchain throws
                // InvalidCastException.
                var sdk = ((VisualStudioToolchain)config.ToolChain).Sdk;
                forcedNetAssemblyReferences += sdk.WinRTWindowsMetadataPath.MakeAbsolute().ToString(SlashMode.Native) + ";";
                forcedNetAssemblyReferences += sdk.WinRTPlatformMetadata.MakeAbsolute().ToString(SlashMode.Native) + ";";
                forcedNetAssemblyReferences += NativeProgram.WinRTAssemblies.For(config).Select(p => p.ToString(SlashMode.Native) + ";").SeparateWith("");
                additionalOptions = "/ZW /ZW:nostdlib /Zc:__cplusplus /std:c++17"; // Get __cplusplus to work, even in the editor's intellisense.
            }

            // The lookup always hits, because config comes from this dictionary's keys; the value
            // may still be null.
            var depProg = _configsToSetup[config];
            // A CommandToBuild set for this configuration is given the project folder and returns
            // the command line; null or empty means none is set.
            var buildCommand = NativeProgram.CommandToBuild.For(config)?.Invoke(projectFolder);
            var rebuildCommand = buildCommand;
            // With no command, both Build and Rebuild only echo a message. One message is used
            // when there is no debug target path, another when there is.
            if (string.IsNullOrEmpty(buildCommand))
            {
                if (depProg?.Path == null)
                    rebuildCommand = buildCommand = "echo \"dummy build for " + NativeProgram.Name + ". to build me build something that uses me\"";
                else
                    rebuildCommand = buildCommand = "echo \"The project file for " + NativeProgram.Name + " does not support building. Please build from the command line instead.\"";
            }
            else
                Errors.PrintWarning("Program " + NativeProgram.Name + " is specifying a CommandToBuild. Using 'Rebuild' in Visual Studio will not work correctly.");

            // NMakeOutput is the debug target's path relative to the project, or empty. Per-file
            // include directories are merged with the program-wide ones and deduplicated. The
            // build log goes under the backend's artifacts path in logs/<config id>, with MSBuild
            // filling in the project name.
            return new XElement(ns + "PropertyGroup",
                new XAttribute("Condition", $"'$(Configuration)|$(Platform)'=='{cfgVS}|{cfgPlatform}'"),
                new XAttribute("Label", "Configuration"),
                new XElement(ns + "ConfigurationType", "Makefile"),
                new XElement(ns + "BuildLogFile", Backend.Current.ArtifactsPath.Combine("logs", config.IdentifierForProjectFile, "$(MSBuildProjectName).log").RelativeTo(projectFolder).ToString()),
                new XElement(ns + "NMakeBuildCommandLine", buildCommand),
                new XElement(ns + "NMakeOutput", depProg?.Path?.RelativeTo(projectFolder).ToString() ?? ""),
                new XElement(ns + "NMakeReBuildCommandLine", rebuildCommand),
                new XElement(ns + "NMakePreprocessorDefinitions", NativeProgram.AllDefinesFor(config).SeparateWith(";")),
                new XElement(ns + "NMakeIncludeSearchPath",
                    NativeProgram.AllIncludeDirectoriesFor(config)
                        .Concat(NativeProgram.PerFileIncludeDirectories.For(config).Values.SelectMany(p => p))
                        .Distinct()
                        .Select(p =>
                        {
                            // Each include path is resolved and made absolute. Paths at or under
                            // the current directory are written relative to the project folder,
                            // and others stay absolute. E.g. with current directory C:/repo and
                            // the project in C:/repo/proj, C:/repo/inc becomes the path one level
                            // up into inc.
                            var resolved = p.ResolveWithFileSystem();
                            var absolute = resolved.IsRelative ? resolved.MakeAbsolute() : resolved;
                            var formatted = absolute == NPath.CurrentDirectory || absolute.IsChildOf(NPath.CurrentDirectory) ? absolute.RelativeTo(projectFolder) : absolute;
                            return formatted.ToString();
                        })
                        .SeparateWith(";")),
                new XElement(ns + "NMakeForcedUsingAssemblies", forcedNetAssemblyReferences),
                new XElement(ns + "AdditionalOptions", additionalOptions),
                new XElement(ns + "OutDir", new NPath("artifacts").RelativeTo(projectFolder).ToString()),
                new XElement(ns + "IntDir", Backend.Current.ArtifactsPath.RelativeTo(projectFolder).ToString())
            );
        }
    }
}
