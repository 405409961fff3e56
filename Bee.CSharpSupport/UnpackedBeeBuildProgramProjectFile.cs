/*
 * Turns an existing build-program project into a rewritten copy that references Bee C# programs as
 * projects instead of the packed Bee distribution assembly. The constructor parses the original
 * XML and removes the reference named "bee" or "bee_bootstrap". It reads a string list stored as a
 * manifest resource inside that assembly, using a throwaway AppDomain, and adds a project
 * reference for each listed name that matches a known program, plus plain references for the extra
 * paths. Relative Compile paths are re-rooted, and the text is handed to the backend to write.
 * Remaining IProjectFile members forward to the wrapped project, except Path, Guid and
 * IsGenerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Bee.Core;
using Bee.VisualStudioSolution;
using NiceIO;

namespace Bee.CSharpSupport
{
    public class UnpackedBeeBuildProgramProjectFile : IProjectFile
    {
        /// <summary>
        /// Supplies the name, configurations, dependencies, project kind and setup for this
        /// rewritten project.
        /// </summary>
        readonly IProjectFile _basedOnProject;
        /// <summary>
        /// Created inside the temporary domain; as a MarshalByRefObject its calls run there, and
        /// only the returned string array crosses back.
        /// </summary>
        class AssemblyReflectionProxy : MarshalByRefObject
        {
            public string[] GetRepackListFromAssembly(string assemblyPath)
            {
                // Reflection-only loading reads metadata and resources without running the
                // assembly's code.
                var assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
                using (var rs = assembly.GetManifestResourceStream("ILRepack.List"))
                    return (string[])new BinaryFormatter { Binder = new StringArrayBinder() }.Deserialize(rs);
            }
        }

        /// <summary>
        /// Restricts deserialization of the resource to string[]; any other type name in the stream
        /// aborts with SerializationException.
        /// </summary>
        sealed class StringArrayBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(string[]).FullName)
                    return typeof(string[]);
                throw new SerializationException($"Unexpected type {typeName} in repack list.");
            }
        }

        private static XNamespace Namespace { get { return ProjectFileContentBuilder.DefaultNamespace; } }

        static void RewriteSourceFilePaths(XDocument src, NPath originalPath, NPath targetPath)
        {
            foreach (var compile in src.Descendants(Namespace.GetName("Compile")))
            {
                var includeAttr = compile.Attribute("Include");

                if (includeAttr == null)
                    continue;

                var path = new NPath(includeAttr.Value);

                // Absolute paths resolve the same from any directory, so only relative ones need
                // re-rooting.
                if (!path.IsRelative)
                    continue;

                //we need to reformat the filepath as it points to the old location of the file, which is different from the C# unpacked project.
                //first, make the path absolute, as it is currently rooted off the location of the old project file's directory
                //then, make it relative again, relatively rooted off the new project's directory
                NPath newRelativePath = path.MakeAbsolute(originalPath.Parent).RelativeTo(targetPath.Parent);
                // Example: original /src/Build/Build.csproj with "Foo\A.cs" gives
                // /src/Build/Foo/A.cs, which relative to /src/artifacts/RewrittenCSProjFiles/
                // becomes ..\..\Build\Foo\A.cs.
                compile.SetAttributeValue("Include", newRelativePath.ToString(SlashMode.Backward));
            }
        }


        /// <summary>
        /// All new references go into one fresh ItemGroup placed after the last existing ItemGroup;
        /// Last() throws if the document has none.
        /// </summary>
        static void AddReferencesToProjects(XDocument project, NPath outputPath, IEnumerable<CSharpProgram> projectsToReference, IEnumerable<NPath> extraReferences)
        {
            var itemGroup = new XElement(Namespace.GetName("ItemGroup"));

            foreach (var p in projectsToReference)
            {
                itemGroup.Add(new XElement(Namespace.GetName("ProjectReference"),
                              new XAttribute("Include", p.ProjectFile.Path.RelativeTo(outputPath.Parent).ToString(SlashMode.Backward)),
                              new XElement(Namespace.GetName("Project"), p.ProjectFile.Guid),
                              new XElement(Namespace.GetName("Name"), (p.FileName?.ToNPath() ?? p.Path).FileNameWithoutExtension)
                           ));
            }

            foreach (var e in extraReferences)
            {
                itemGroup.Add(new XElement(Namespace.GetName("Reference"),
                              new XAttribute("Include", e.FileNameWithoutExtension),
                              new XElement(Namespace.GetName("HintPath"), e.ResolveWithFileSystem().RelativeTo(outputPath.Parent).ToString(SlashMode.Native))));
            }

            project.Descendants(Namespace.GetName("ItemGroup")).Last().AddAfterSelf(itemGroup);
        }

        /// <summary>
        /// Comparison ignores case, and a null name (a Reference without Include) counts as no
        /// match.
        /// </summary>
        static bool IsBeeDistributionAssemblyName(string name)
        {
            return name != null && (name.Equals("bee", StringComparison.InvariantCultureIgnoreCase) || name.Equals("bee_bootstrap", StringComparison.InvariantCultureIgnoreCase));
        }

        static IEnumerable<AssemblyName> GetPackedAssemblyListFromBeeDistribution(NPath pathToBee)
        {
            var domain = AppDomain.CreateDomain("Bee reflection domain");

            try
            {
                var t = typeof(AssemblyReflectionProxy);
                var proxy = (AssemblyReflectionProxy)domain.CreateInstanceFromAndUnwrap(t.Assembly.Location, t.FullName);
                // The string array has already been marshaled into this domain, so the lazy
                // AssemblyName conversion still works after the finally block unloads the domain.
                return proxy.GetRepackListFromAssembly(pathToBee.ToString(SlashMode.Native)).Select(n => new AssemblyName(n));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public UnpackedBeeBuildProgramProjectFile(IProjectFile basedOnProject, IEnumerable<CSharpProgram> allBeeAssemblies, IEnumerable<NPath> extraReferences)
        {
            _basedOnProject = basedOnProject;
            // The output location is relative, so it depends on the current working directory.
            Path = $"artifacts/RewrittenCSProjFiles/{_basedOnProject.Name}.csproj".ToNPath();

            var project = XDocument.Parse(_basedOnProject.Path.MakeAbsolute().ReadAllText());

            //find the Reference to the Bee distribution
            var beeReference = project.Descendants(Namespace.GetName("Reference")).FirstOrDefault(e => IsBeeDistributionAssemblyName(e.Attribute("Include")?.Value));
            if (beeReference == null)
                throw new InvalidOperationException($"Project file {_basedOnProject} does not appear to reference any Bee distribution.");

            NPath referencedBee = (NPath)beeReference.Element(Namespace.GetName("HintPath"))?.Value;
            // Without a HintPath, the file name is built from the Include name plus ".exe".
            if (referencedBee == null)
                referencedBee = new NPath(beeReference.Attribute("Include").Value + ".exe"); //well, this is a guess. I don't think we can do much better.
            // A relative hint path is resolved against the original project's directory, not the
            // new one.
            referencedBee = referencedBee.MakeAbsolute(_basedOnProject.Path.Parent);

            beeReference.Remove();

            //all beeAssemblies corresponding to the assemblies that are marked as part of the external build program
            var beeAssembliesToAddAsReference = GetPackedAssemblyListFromBeeDistribution(referencedBee).Select(name =>
                allBeeAssemblies.FirstOrDefault(csp => (csp.FileName?.ToNPath() ?? csp.Path).FileNameWithoutExtension == name.Name)).Where(csp => csp != null);

            AddReferencesToProjects(project, Path, beeAssembliesToAddAsReference, extraReferences);
            // Both paths are made absolute so the relative result is computed between real
            // directories.
            RewriteSourceFilePaths(project, _basedOnProject.Path.MakeAbsolute(), Path.MakeAbsolute());

             // Nothing is written here; the text is registered as a backend write action.
             Backend.Current.AddWriteTextAction(Path, project.ToString());
        }


        /// <summary>
        /// Derived from the rewritten path, so it differs from the wrapped project's Guid.
        /// </summary>
        public string Guid => ProjectFile.GuidForName(Path.ToString());
        public string Name => _basedOnProject.Name;
        public NPath Path { get; }
        public IProjectConfiguration[] Configurations => _basedOnProject.Configurations;
        public IEnumerable<IProjectFile> Dependencies => _basedOnProject.Dependencies;
        public bool IsGenerated => true;
        public string GuidForProjectKind => _basedOnProject.GuidForProjectKind;

        public NPath Setup()
        {
            return _basedOnProject.Setup();
        }

        public string VisualStudioProjectPlatformIdentifierFor(IProjectConfiguration configuration)
        {
            return _basedOnProject.VisualStudioProjectPlatformIdentifierFor(configuration);
        }
    }
}
