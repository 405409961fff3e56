/*
 * Builds an SDK-style MSBuild project document for a C# program: an Sdk.props import, property
 * groups and item groups computed per configuration, optional build-event XML, an Sdk.targets
 * import and, when an output assembly path is set, a GetTargetPath target. Each configuration
 * first gets its own complete block, then ExtractCommonElements lifts the elements that are
 * deep-equal in every block into one unconditional group and strips them from the blocks. Whatever
 * remains is emitted with that configuration's condition. Because extraction mutates the blocks,
 * the conditioned groups must be written only after it runs. Start-info objects call back into
 * MakeElement to add launch properties.
 */
using System.Collections.Generic;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using System.Linq;
using System.Xml.Linq;
using Bee.DotNet;
using Bee.CSharpSupport.Experimental;

namespace Bee.CSharpSupport;

class SdkStyleProjectFileContentBuilder : ProjectFileContentBuilder
{
    public SdkStyleProjectFileContentBuilder(ProjectFile projectFile) : base(projectFile)
    { }

    /// <summary>
    /// Creates an element whose name has no namespace.
    /// </summary>
    internal override XElement MakeElement(string name, params object[] objects)
    {
        return new XElement(name, objects);
    }

    protected override XDocument MakeXmlDoc(NPath[] externallyProvidedEmbeddedResourcesFiles, NPath[] externallyProvidedContentResources)
    {
        var xmldoc = new XDocument();
        var project = new XElement("Project");
        xmldoc.Add(project);
        project.Add(MakeElement("Import", new XAttribute("Project", "Sdk.props"), new XAttribute("Sdk", "Microsoft.NET.Sdk")));

        // For all program configurations installed on this project (or a single <null> configuration representing
        // that the project has no design-time support for different configurations)
        var configs = GetProjectConfigsOrDefault();

        SetBasePathSharedByAllFiles(configs);

        // For a project sitting in where sources are being conventionally searched i.e. project in CSharpProgram.FileName.Parents()
        // we can remove explicit wildcards and exclusions
        var allSources = GetProjectSourcesForConfigs(configs);
        // True when no source path is the project's own directory. For project proj/Foo.csproj,
        // sources proj/src and lib give "src" and "../lib", so the result is true. A source equal
        // to proj gives "." and makes it false. An empty source list also yields true.
        var allSourcesNotInProjectDir = allSources.Select(s => s.RelativeTo(_projectFile.Path.Parent)).All(p => p != ".");

        // Some part of the .csproj file are meant to be different for different configurations
        // e.g. defines and references. We collect them here, and merge them in a later step.
        Dictionary<CSharpProgramConfiguration, XElement> globalPropertyGroupsPerConfig = configs.
            ToDictionary(c => c, c => CreateGlobalPropertiesBlock(c, allSourcesNotInProjectDir));

        // We went over each configuration and created propertyGroup XML blocks
        // For blocks that are honestly entirely identical, we bump them to the top
        // as an unconditional property group
        var commonGlobalProperties = new XElement("PropertyGroup", ExtractCommonElements(globalPropertyGroupsPerConfig.Values));
        // With a single configuration every element is common, so the whole block lands here.
        if (commonGlobalProperties.HasElements)
            project.Add(commonGlobalProperties);

        // We add whatever remains of the xml elements to the corresponding propertyGroups, which are put
        // before any ItemGroup elements, so they can be used in include and exclude patterns.
        foreach (var kvp in globalPropertyGroupsPerConfig)
        {
            // A block emptied by extraction is dropped rather than written as an empty conditioned
            // group.
            if (kvp.Value.HasElements)
            {
                // The condition limits this group to its configuration.
                kvp.Value.Add(ProjectFileContentBuilder.ConditionFor(kvp.Key));
                project.Add(kvp.Value);
            }

        }

        // Despite its name, this holds Compile items built from the sources.
        // contentResourcesPerConfig holds the EmbeddedResource items.
        var embeddedResourcesPerConfig = configs
            .ToDictionary(c => c, c => new XElement("ItemGroup", MakeItemsForSources(_projectFile.Program.Sources.For(c))));

        var contentResourcesPerConfig = configs
            .ToDictionary(c => c, c => new XElement("ItemGroup", MakeItemsForResources(_projectFile.Program.Resources.For(c))));

        var assemblyReferencesPerConfig = configs
            .ToDictionary(c => c, c => new XElement("ItemGroup", MakeItemsForAssemblyReferences(_projectFile.DotNetAssembliesToReferenceFor(c).Distinct())));

        // Merges two kinds of project reference: programs, deduplicated by project file path with
        // the first kept, and explicit project-file references.
        var projectReferencesPerConfig = configs
            .ToDictionary(c => c, c => new XElement("ItemGroup", MakeItemsForProjectReferences(_projectFile.CSharpProgramsToReferenceByCSProjFor(c).DistinctBy(p => p.ProjectFilePath)).Concat(MakeItemsForProjectReferences(_projectFile.CSharpProjectFileReferences(c)))));

        // Packages are deduplicated by name, so the first reference with a given name wins.
        var packageReferencesPerConfig = configs
            .ToDictionary(c => c, c => new XElement("ItemGroup", MakeItemsForPackageReferences(_projectFile.Program.DesignTimePackageReferences.For(c).DistinctBy(p => p.Name))));

        // Each kind is extracted separately, so an item counts as common only against items of its
        // own kind. The emitted order is sources, resources, assemblies, projects, packages.
        var commonItemGroup = new XElement("ItemGroup");
        commonItemGroup.Add(ExtractCommonElements(embeddedResourcesPerConfig.Values));
        commonItemGroup.Add(ExtractCommonElements(contentResourcesPerConfig.Values));
        commonItemGroup.Add(ExtractCommonElements(assemblyReferencesPerConfig.Values));
        commonItemGroup.Add(ExtractCommonElements(projectReferencesPerConfig.Values));
        commonItemGroup.Add(ExtractCommonElements(packageReferencesPerConfig.Values));

        if (commonItemGroup.HasElements)
            project.Add(commonItemGroup);

        // What is left of each kind belongs to this configuration only.
        foreach (var config in configs)
        {
            var block = new XElement("ItemGroup");
            block.Add(embeddedResourcesPerConfig[config].Elements());
            block.Add(contentResourcesPerConfig[config].Elements());
            block.Add(assemblyReferencesPerConfig[config].Elements());
            block.Add(projectReferencesPerConfig[config].Elements());
            block.Add(packageReferencesPerConfig[config].Elements());

            if (block.HasElements)
            {
                block.Add(ProjectFileContentBuilder.ConditionFor(config));
                project.Add(block);
            }
        }

        if (_projectFile.Program.CsProjBuildEvents != null)
        {
            // The build-event text may hold several top-level elements, so it is wrapped in a
            // temporary root to parse. Only the children are moved into the project. Text that is
            // not well-formed XML makes Parse throw.
            var buildEvents = XElement.Parse("<temp>" + _projectFile.Program.CsProjBuildEvents + "</temp>");
            foreach (var buildThings in buildEvents.Elements())
                project.Add(buildThings);
        }

        // Placed after every property, item and build event. The GetTargetPath target below
        // follows it, so its definition comes later than the SDK's.
        project.Add(MakeElement("Import", new XAttribute("Project", "Sdk.targets"), new XAttribute("Sdk", "Microsoft.NET.Sdk")));

        if (_projectFile.BeeOutputAssemblyPath is not null)
        {
            var outputPath = _projectFile.BeeOutputAssemblyPath;
            // An absolute output path is first made relative to the current directory, so both it
            // and the project path are measured from the same base.
            if (!outputPath.IsRelative)
                outputPath = outputPath.RelativeTo(NPath.CurrentDirectory);

            // For project proj/Foo.csproj and output out/Foo.dll under the same base, this gives
            // "$(ProjectDir)..\out\Foo.dll" with backslashes.
            string referencePath = "$(ProjectDir)" + outputPath.RelativeTo(_projectFile.Path.Parent).ToString(SlashMode.Backward);

            // Outside design-time builds, referencing projects get Bee's output assembly. During
            // design-time builds they get the SDK's TargetPathWithTargetPlatformMoniker item.
            project.Add(MakeElement("Target",
                new XAttribute("Name", "GetTargetPath"),
                new XAttribute("DependsOnTargets", "$(GetTargetPathDependsOn)"),
                new XAttribute("Returns", "$(ReferencePath)"),
                MakeElement("PropertyGroup",
                    new XAttribute("Condition", "'$(DesignTimeBuild)' != 'true'"),
                    new XElement("ReferencePath", referencePath)),
                MakeElement("PropertyGroup",
                    new XAttribute("Condition", "'$(DesignTimeBuild)' == 'true'"),
                    new XElement("ReferencePath", "@(TargetPathWithTargetPlatformMoniker)"))
                ));
        }


        return xmldoc;
    }

    IEnumerable<XElement> MakeItemsForSources(IEnumerable<OneOrMoreFiles> sourcesForConfigs)
    {
        foreach (var source in CSharpProgram.SourcesIn(sourcesForConfigs))
        {
            var wildcardedPath = source;
            if (wildcardedPath.RelativeTo(_projectFile.Path.Parent) == ".")
                continue;

            if (source.Extension != "cs")
                wildcardedPath = wildcardedPath.Combine("**/*.cs");

            var node = FileNodeFor(wildcardedPath, "Compile");

            // If an entire source directory needs to be included, that needs a wildcard.
            // We need to exclude inappropriate directories from the inclusion: bin and obj.
            // See: http://stackoverflow.com/questions/23303163/msbuild-excluding-certain-folder
            if (source.Extension != "cs")
                node.Add(new XAttribute("Exclude", $"{source.RelativeTo(_projectFile.Path.Parent).Combine("**/bin/**/*.cs")};{source.RelativeTo(_projectFile.Path.Parent).Combine("**/obj/**/*.cs")}"));


            yield return node;
        }
    }

    /// <summary>
    /// LogicalName is added only for a non-empty Identifier. Otherwise the element has no name
    /// override.
    /// </summary>
    IEnumerable<XElement> MakeItemsForResources(IEnumerable<EmbeddedResource> embeddedResources)
    {
        foreach (var embeddedResource in embeddedResources)
        {
            var node = FileNodeFor(embeddedResource.PathToEmbed, "EmbeddedResource", embeddedResource.Link);
            
            if (!string.IsNullOrEmpty(embeddedResource.Identifier))
                node.Add(new XElement("LogicalName", embeddedResource.Identifier));

            yield return node;
        }
    }

    /// <summary>
    /// Paths are resolved through the file system and then written relative to the project
    /// directory.
    /// </summary>
    IEnumerable<XElement> MakeItemsForAssemblyReferences(IEnumerable<DotNetAssembly> references)

    {
        foreach (var script in references)
            yield return new XElement("Reference", new XAttribute("Include", script.Path.ResolveWithFileSystem().RelativeTo(_projectFile.Path.Parent)));
    }

    IEnumerable<XElement> MakeItemsForProjectReferences(IEnumerable<CSharpProgram> references)

    {
        foreach (var script in references)
            yield return new XElement("ProjectReference", new XAttribute("Include", script.ProjectFilePath.ResolveWithFileSystem().RelativeTo(_projectFile.Path.Parent)));
    }

    IEnumerable<XElement> MakeItemsForProjectReferences(IEnumerable<CSharpProjectFileReference> references)
    {
        foreach (var reference in references)
            yield return new XElement("ProjectReference", new XAttribute("Include", reference.Path.ResolveWithFileSystem().RelativeTo(_projectFile.Path.Parent)));
    }

    /// <summary>
    /// A reference with a ReferenceSpecificPath yields two elements. The first is a
    /// PackageReference with compile assets excluded and GeneratePathProperty set. The second is a
    /// Reference whose HintPath goes through the generated package-path property.
    /// </summary>
    IEnumerable<XElement> MakeItemsForPackageReferences(IEnumerable<PackageReference> references)
    {
        foreach (var reference in references)
        {
            var items = new List<XAttribute>() 
            {
                new("Include", reference.Name),
                new("Version", reference.Version)
            };
            if (reference.ReferenceSpecificPath is not null)
            {
                items.Add(new XAttribute("ExcludeAssets", "Compile"));
                items.Add(new XAttribute("GeneratePathProperty", true));
            }
            var packageReference = new XElement("PackageReference", items);
            // Each asset list is written only when non-empty, joined with ";".
            if (!reference.ExcludeAssets.Empty())
            {
                packageReference.Add(MakeElement("ExcludeAssets", reference.ExcludeAssets.Select(setting => setting.ToString()).SeparateWith(";")));
            }
            if (!reference.IncludeAssets.Empty())
            {
                packageReference.Add(MakeElement("IncludeAssets", reference.IncludeAssets.Select(setting => setting.ToString()).SeparateWith(";")));
            }
            if (!reference.PrivateAssets.Empty())
            {
                packageReference.Add(MakeElement("PrivateAssets", reference.PrivateAssets.Select(setting => setting.ToString()).SeparateWith(";")));
            }
            yield return packageReference;
            if (reference.ReferenceSpecificPath is not null)
            {
                // Builds the property name by prefixing "Pkg" and replacing dots, for example
                // Foo.Bar with path lib/x.dll gives HintPath $(PkgFoo_Bar)/lib/x.dll and Include
                // "x".
                var pkgReference = "Pkg" + reference.Name.Replace(".", "_");
                var hintPath = MakeElement("HintPath", $"$({pkgReference})/{reference.ReferenceSpecificPath}");
                yield return new XElement("Reference",
                    new XAttribute("Include", reference.ReferenceSpecificPath.FileNameWithoutExtension),
                    hintPath);
            }

        }
    }

    IEnumerable<XElement> MakeItemsForReferences(Framework framework)
    {
        // Reference assemblies whose text contains "Facades" are skipped. Each remaining one is
        // referenced by file name without extension.
        foreach (var script in framework.ReferenceAssemblies.Where(r => !r.ToString().Contains("Facades")))
            yield return new XElement("Reference", new XAttribute("Include", script.Path.FileNameWithoutExtension));
    }


    /// <summary>
    /// Builds one configuration's PropertyGroup, before common properties are extracted. The second
    /// argument turns off default items when no source sits in the project directory.
    /// </summary>
    XElement CreateGlobalPropertiesBlock(CSharpProgramConfiguration config, bool allSourcesNotInProjectFileDirectory)
    {
        var propertyGroup = new XElement("PropertyGroup");
        propertyGroup.Add(new XElement("AssemblyName",_projectFile.Name));

        // A non-empty moniker override replaces the configuration's framework and is written as
        // the plural TargetFrameworks.
        if (_projectFile.TargetFrameworkMonikersOverride.Count == 0)
            propertyGroup.Add(new XElement("TargetFramework", string.Join(";", _projectFile.Program.Framework.For(config).TargetFrameworkMoniker)));
        else
            propertyGroup.Add(new XElement("TargetFrameworks", string.Join(";", _projectFile.TargetFrameworkMonikersOverride)));


        // Only a program file name ending in ".exe" makes the output an executable.
        if (_projectFile.Program.FileName != null && _projectFile.Program.FileName.EndsWithOrdinal(".exe"))
            propertyGroup.Add(new XElement("OutputType", "Exe"));

        propertyGroup.Add(new XElement("TreatWarningsAsErrors", _projectFile.Program.WarningsAsErrors));
        if (_projectFile.Program.WarningsNotAsErrors.Any())
            propertyGroup.Add(new XElement("WarningsNotAsErrors", _projectFile.Program.WarningsNotAsErrors.Select(w => $"{w:D4}").SeparateWith(";")));

        propertyGroup.Add(new XElement("GenerateDocumentationFile", _projectFile.Program.GenerateXmlDoc != GenerateXmlDoc.No));
        propertyGroup.Add(new XElement("AllowUnsafeBlocks", _projectFile.Program.Unsafe));
        if (allSourcesNotInProjectFileDirectory)
            propertyGroup.Add(new XElement("EnableDefaultItems", false));

        var defines = _projectFile.Program.Defines.For(config).ToArray();
        if (defines.Any())
            propertyGroup.Add(new XElement("DefineConstants", "$(DefineConstants);" + string.Join(";", defines)));

        propertyGroup.Add(new XElement("LangVersion", _projectFile.Program.LanguageVersion));

        // Always written, even when the ignored list is empty and the value is blank.
        propertyGroup.Add(MakeElement("NoWarn",_projectFile.Program.IgnoredWarnings.For(config).Select(w => $"{w:D4}").SeparateWith(";")));
        
        // The null-conditional skips configurations without start info. Overload resolution picks
        // the SdkStyleProjectFileContentBuilder variant.
        _projectFile.StartInfo.For(config)?.AddMSBuildPropertiesTo(this, propertyGroup);

        foreach (var kvp in _projectFile.AdditionalProperties)
            propertyGroup.Add(new XElement(kvp.Key, kvp.Value));


        return propertyGroup;
    }

    /// <summary>
    /// Returns the elements shared by every block and removes them from each block. With blocks
    /// Debug {A=1,B=2} and Release {A=1,B=3}, A is returned, Debug keeps B=2 and Release keeps B=3.
    /// </summary>
    IEnumerable<XElement> ExtractCommonElements(Dictionary<CSharpProgramConfiguration, XElement>.ValueCollection blocks)
    {
        List<XElement> results;

        if (blocks.Count == 1)
        {
            // A single block is entirely common. Removing the elements detaches them, leaving the
            // block empty so its caller writes no conditioned copy. Elements that still had a
            // parent would be cloned when added elsewhere, and they would be written twice.
            results = blocks.First().Elements().ToList();
            results.Remove(); // its not clear why remove should be done, but all tests pass os leaving it in. go figure
            return results;
        }


        // Candidates come from the first block only. A candidate must have a deep-equal element of
        // the same name in every other block.
        results = blocks.First().Elements().
            // Special-case: some like Compiler elements do have multiple, alternative children, e.g. the CSharpCompiler xml elements
            // with an InstallDir element, and multiple VcBin elements
            // That's fine, we can still merge those together, but we need to remove the children from the individual blocks
            Where(elem =>
                blocks.Skip(1).All(
                    otherBlock => otherBlock.Elements(elem.Name).Any(e => XNode.DeepEquals(e, elem))
                )).
            ToList();

        // Removal runs after the list is materialized, so the comparisons are not affected. Every
        // deep-equal match is removed from every block, including duplicates.
        foreach (var block in blocks)
            block.Elements().
                Where(e => results.Any(r => XNode.DeepEquals(r, e))).
                Remove();

        return results;
    }


    /// <summary>
    /// True only when the framework is neither FrameworkNone nor a .NET Framework one.
    /// </summary>
    public static bool IsRequiredByFramework(Framework framework)
    {
        return !(framework is FrameworkNone) && !framework.IsDotNetFramework;
    }
}
