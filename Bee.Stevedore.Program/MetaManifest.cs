/*
 * Supplies the manifest used for Stevedore's own tools: a custom manifest file, or else a built-in
 * one. The static constructor reads one id per tool from the embedded meta.manifest.stevedore
 * resource into the static ArtifactId fields; BuildBuiltInMetaManifest collects those fields by
 * reflection, adds platform manifests and freezes the result, which BuiltInManifest caches. Each
 * instance picks its manifest in the constructor, trying the BEE_STEVEDORE_META_MANIFEST variable,
 * then a file next to the entry assembly, then the built-in one if allowed, and Get reports misses
 * with an error text matched to that choice.
 */
using System;
using System.Linq;
using System.Reflection;
using Bee.Tools;
using JetBrains.Annotations;
using NiceIO;

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Contains the Stevedore artifacts required for Stevedore's normal operation.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public class MetaManifest
    {
        /// <summary>
        /// Each field holds the id found for its name in the embedded resource; because
        /// BuildBuiltInMetaManifest collects every static ArtifactId field by reflection, a field
        /// added here also joins the built-in manifest.
        /// </summary>
        public static readonly ArtifactId _7zip_linux_x64;
        public static readonly ArtifactId _7zip_mac_arm64;
        public static readonly ArtifactId _7zip_mac_x64;
        public static readonly ArtifactId _7zip_win_x64;
        public static readonly ArtifactId _7zip_win_arm64;
        public static readonly ArtifactId _unity_unpacker_linux_x64;
        public static readonly ArtifactId _unity_unpacker_mac_arm64;
        public static readonly ArtifactId _unity_unpacker_mac_x64;
        public static readonly ArtifactId _unity_unpacker_win_x64;
        public static readonly ArtifactId _unity_unpacker_win_arm64;
        public static readonly ArtifactId _roslyn_csc_linux;
        public static readonly ArtifactId _roslyn_csc_win64;
        public static readonly ArtifactId _roslyn_csc_mac;
        public static readonly ArtifactId _referenceassemblies_v46;
        public static readonly ArtifactId _referenceassemblies_v471;
        public static readonly ArtifactId _reapi_cache_client_linux_x64;
        public static readonly ArtifactId _reapi_cache_client_win_x64;
        public static readonly ArtifactId _reapi_cache_client_win_arm64;
        public static readonly ArtifactId _reapi_cache_client_mac_x64;
        public static readonly ArtifactId _reapi_cache_client_mac_arm64;

        /// <summary>
        /// Null when there is no managed entry assembly, which also leaves the search path null and
        /// disables discovery next to the executable.
        /// </summary>
        private static readonly string? k_BeeExe;
        /// <summary>
        /// Entry assembly path with its extension replaced by manifest.stevedore.
        /// </summary>
        private static readonly NPath? k_ManifestSearchPath;
        private static Manifest? s_BuiltInManifest;

        static MetaManifest()
        {
            k_BeeExe = Assembly.GetEntryAssembly()?.Location; //Managed entry point location, . Not compatible with native runtime hosts and other entry points.

            k_ManifestSearchPath = ((NPath?)k_BeeExe)?.ChangeExtension("manifest.stevedore");

            (_7zip_linux_x64, _7zip_mac_arm64, _7zip_mac_x64, _7zip_win_x64, _7zip_win_arm64) =
                (FindArtifactId("7zip-linux-x64"), FindArtifactId("7zip-mac-arm64"), FindArtifactId("7zip-mac-x64"),
                FindArtifactId("7zip-win-x64"), FindArtifactId("7zip-win-arm64"));

            (_unity_unpacker_linux_x64, _unity_unpacker_mac_arm64, _unity_unpacker_mac_x64, _unity_unpacker_win_x64, _unity_unpacker_win_arm64) =
                (FindArtifactId("unity-unpacker-linux-x64"), FindArtifactId("unity-unpacker-mac-arm64"), FindArtifactId("unity-unpacker-mac-x64"),
                FindArtifactId("unity-unpacker-win-x64"), FindArtifactId("unity-unpacker-win-arm64"));

            (_roslyn_csc_linux, _roslyn_csc_win64, _roslyn_csc_mac) =
                (FindArtifactId("roslyn-csc-linux"), FindArtifactId("roslyn-csc-win64"), FindArtifactId("roslyn-csc-mac"));

            (_referenceassemblies_v46, _referenceassemblies_v471) =
                (FindArtifactId("referenceassemblies_v46"), FindArtifactId("referenceassemblies_v471"));

            (_reapi_cache_client_linux_x64, _reapi_cache_client_win_x64, _reapi_cache_client_win_arm64, _reapi_cache_client_mac_x64, _reapi_cache_client_mac_arm64) =
                (FindArtifactId("reapi-cache-client-linux-x64"), FindArtifactId("reapi-cache-client-win-x64"), FindArtifactId("reapi-cache-client-win-arm64"),
                    FindArtifactId("reapi-cache-client-mac-x64"), FindArtifactId("reapi-cache-client-mac-arm64"));
        }

        private static ArtifactId FindArtifactId(string name)
        {
            // The resource is read and split again for each of the twenty names; splitting on both
            // '\n' and '\r' leaves empty strings for CRLF endings, which no name matches.
            var lines = ResourceHelper.ReadTextFromResource(typeof(MetaManifest).Assembly, "meta.manifest.stevedore")
                .Split(new[] {'\n', '\r'});
            // Single throws unless exactly one line contains the name followed by '/'; the slash
            // stops a name from matching a longer name that only shares its start.
            var publicMatch = lines.Single(l => l.Contains(name + "/"));
            // The leading "public: " is stripped and the rest must parse as an ArtifactId.
            var id = publicMatch.StripStart("public: ");

            return new ArtifactId(id);
        }

        /// <summary>
        /// Built on first access and reused afterwards.
        /// </summary>
        public static Manifest BuiltInManifest => s_BuiltInManifest = s_BuiltInManifest ?? BuildBuiltInMetaManifest();

        private static Manifest BuildBuiltInMetaManifest()
        {
            var manifest = new Manifest();
            // One struct value is reused; each Add stores a copy holding the current ArtifactId,
            // with no source path, so its locations print as unknown.
            var entry = new Manifest.Entry { RepoName = RepoName.Public, SourcePath = null };

            // Reflectively find all ArtifactIds defined above and add them to the default Manifest.
            foreach (var field in typeof(MetaManifest).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // The private string and NPath fields are skipped, leaving exactly the twenty
                // public ArtifactId fields.
                if (field.FieldType != typeof(ArtifactId))
                    continue;

                var artifactId = (ArtifactId)field.GetValue(null)!; // only ever called on static fields, which is why `null` is a valid parameter value.
                entry.ArtifactId = artifactId;

                manifest.Add(entry);
            }


            // Platform manifests go into the same unique-name manifest, so a platform entry naming
            // one of these tools with a different id throws a conflict.
            foreach (var path in PlatformManifestPaths())
            {
                manifest.Add(path);
            }

            manifest.IsFrozen = true;

            return manifest;
        }

        public static NPath[] PlatformManifestPaths()
        {
            // Looks for bee_manifest.stevedore in each direct subdirectory of the relative
            // Platforms directory.
            return new NPath("Platforms").DirectoriesIfExists()
                .Select(dir => dir.Combine("bee_manifest.stevedore"))
                .Where(path => path.FileExists())
                .ToArray();
        }

        const string BeeMetaManifestVariable = "BEE_STEVEDORE_META_MANIFEST";

        /// <summary>
        /// Contains the Stevedore artifacts required for Stevedore's normal operation.
        /// </summary>
        public Manifest? Manifest { get; }

        /// <summary>
        /// The first recorded source file: for a custom manifest the one file read, for the
        /// built-in manifest a platform file if any.
        /// </summary>
        public string? ManifestPath => Manifest?.SourceFiles.FirstOrDefault()?.ToString();

        public string? ErrorReason { get; }

        /// <summary>
        /// Contains the Stevedore artifacts required for Stevedore's normal operation.
        /// </summary>
        public MetaManifest(string purpose, bool fallbackToBuiltIn = true)
        {
            var envVar = Environment.GetEnvironmentVariable(BeeMetaManifestVariable);
            bool customManifestIsSpecifiedViaVariable = !string.IsNullOrEmpty(envVar);
            bool customManifestFoundNextToExecutable = k_ManifestSearchPath?.FileExists() == true;
            // The variable takes priority: when set and non-empty, a file next to the executable
            // is ignored even if it exists.
            if (customManifestIsSpecifiedViaVariable || customManifestFoundNextToExecutable)
            {
                var manifestSearchPath = customManifestIsSpecifiedViaVariable ? new NPath(envVar!) : k_ManifestSearchPath;
                var where = "The custom manifest file was " + (customManifestIsSpecifiedViaVariable ? $"specified using {BeeMetaManifestVariable}." : $"found next to {k_BeeExe}.");

                try
                {
                    // A collection initializer, so this calls Add(NPath), which reads and parses
                    // the file.
                    Manifest = new Manifest { manifestSearchPath };
                }
                catch (Exception ex)
                {
                    // Any read or parse failure becomes a user-facing error naming where the path
                    // came from; the original exception is not attached as inner.
                    throw new HumaneException($"Error processing custom meta manifest: {ex.Message}\n\n{where}");
                }

                ErrorReason = $"The artifact usage may be a {purpose} bug, or the above entry may need to be added to the manifest file.\n\n{where}";

                if (BeeEnvVar.IsDebugMode)
                {
                    Console.Error.Write($"bee: Using manifest for {purpose}: {manifestSearchPath.ToString()}\nbee: {where}\n");
                }

                return;
            }

            //If not custom manifest here, then we must default to the inbuilt one.
            if (fallbackToBuiltIn)
            {
                Manifest = BuiltInManifest;
                ErrorReason = "This appears to be a Bee bug; possibly the artifact usage was unintended, or it may need to be added in MetaManifest.";
            }
            else
            {
                // With fallback disabled and no custom file, the instance holds no manifest and
                // ManifestPath is null.
                Manifest = null;
                ErrorReason = null;
            }


            if (BeeEnvVar.IsDebugMode)
            {
                var diagnostic = (Manifest == null ? $"Not using a" : $"Using built-in");
                var reason = k_ManifestSearchPath == null ? "automatic discovery was impossible as the program entrypoint could not be determined" : $"{k_ManifestSearchPath.ToString()} does not exist";
                Console.Error.Write($"bee: {diagnostic} manifest for {purpose}, as no custom manifest was specified using {BeeMetaManifestVariable}, and {reason}.\n");
            }
        }

        public Manifest.Entry Get(ArtifactName artifactName)
        {
            // Uses Entries, so lookup relies on the manifest's default unique-name mode; a missing
            // name becomes a HumaneException carrying the manifest path and the reason set in the
            // constructor.
            if (Manifest!.Entries.TryGetValue(artifactName, out var entry))
            {
                return entry;
            }

            throw new HumaneException($"Entry for artifact '{artifactName}' not found in meta manifest: {ManifestPath}\n\n{ErrorReason}");
        }
    }
}
