/*
 * Collects manifest entries, each a repository name paired with an artifact id and keyed by
 * artifact name, read from manifest files or text and written back as text. File and text input
 * both pass through AddFromManifest, which matches each line against a regex, builds an Entry with
 * its source location and hands it to Add(Entry), where duplicate names are checked.
 * EnforceUniqueArtifactNames decides whether a name may hold several versions; when it is off,
 * Entries and ToTextFormat throw and GetEntries must be used instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using NiceIO;

#nullable disable

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Lists <see cref="ArtifactId" />s and their <see cref="RepoName" />s.
    /// </summary>
    public class Manifest : Freezable, IEnumerable<Manifest.Entry>
    {
        /// <summary>
        /// Whether to allow only one version per ArtifactName.
        /// </summary>
        public bool EnforceUniqueArtifactNames { internal get; init; } = true;

        /// <summary>
        /// Builds a new dictionary on every access through GetUniqueEntries, so it throws when
        /// EnforceUniqueArtifactNames is off.
        /// </summary>
        public IReadOnlyDictionary<ArtifactName, Entry> Entries => GetUniqueEntries();

        /// <summary>
        /// Flattens every name's list, so in non-unique mode all versions of a name appear.
        /// </summary>
        public IEnumerable<Entry> AllEntries => m_Entries.SelectMany(e => e.Value);

        public IEnumerable<NPath> SourceFiles => m_SourceFiles;

        public IEnumerator<Entry> GetEnumerator()
        {
            return AllEntries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// A Manifest entry's individual contents.
        /// </summary>
        public struct Entry
        {
            public RepoName RepoName;
            public ArtifactId ArtifactId;
            public NPath SourcePath;
            public int SourceLineNumber;

            /// <summary>
            /// Compares only repository and artifact id; source path and line are ignored, so the
            /// same entry read from two files counts as equivalent.
            /// </summary>
            public bool IsEquivalentTo(Entry other)
            {
                return other.RepoName is var repoName && RepoName == repoName &&
                       other.ArtifactId is var id && ArtifactId.Equals(id);
            }

            /// <summary>
            /// Text added through AddFromText has no path, giving e.g. "&lt;unknown source
            /// location&gt;:3" for its third line.
            /// </summary>
            public string SourceLocation => $"{(SourcePath is not null ? $"{SourcePath.ToString()}:{SourceLineNumber}" : $"<unknown source location>:{SourceLineNumber}")}";

            public override string ToString()
            {
                return $"{RepoName}: {ArtifactId}";
            }

        }

        /// <summary>
        /// Entries in the manifest, arranged by name. Each element has one or more entries.
        /// </summary>
        private readonly Dictionary<ArtifactName, List<Entry>> m_Entries = new Dictionary<ArtifactName, List<Entry>>();

        /// <summary>
        /// List of manifest files found.
        /// </summary>
        private readonly List<NPath> m_SourceFiles = new List<NPath>();

        // We parse manifests line by line using a regex, instead of the more traditional character-by-
        // character parsing. This is because as a domain-specific language, the syntax of Stevedore's
        // manifests is much simpler; besides, this way we get to judiciously use regexes, and that's fun!

        private static readonly Regex k_ManifestLine = new Regex(
            // A line can be a blank line or a comment...
            @"^\s*$|^\s*#.*$|" +
            // ...or an entry.
            @"^\s*([-_a-zA-Z0-9]+):\s+(\S+)\s*$"
        );


        public Manifest()
        {
        }

        /// <summary>
        /// Adds a specific entry.
        /// </summary>
        internal void Add(Entry entry)
        {

            var artifactName = entry.ArtifactId.Name;
            bool entriesExistWithProvidedName = m_Entries.TryGetValue(artifactName, out var entries);
            if (entriesExistWithProvidedName)
            {
                if (EnforceUniqueArtifactNames)
                {
                    // In unique mode the list holds exactly one entry, so index 0 is the only one
                    // to compare against.
                    var dupeEntry = entries![0];
                    if (!dupeEntry.IsEquivalentTo(entry))
                    {
                        throw new InvalidManifestException(
                            $"Conflicting manifest entries for '{artifactName}'\n" +
                            $"{dupeEntry.SourceLocation}:\n  {dupeEntry}\n" +
                            $"{entry.SourceLocation}:\n  {entry}"
                            );
                    }

                    // An equivalent duplicate replaces the stored one, so the list keeps a single
                    // element carrying the newer source location.
                    entries!.Clear();
                }
                else
                {
                    // Here a second version of a name is allowed, but a second entry with the same
                    // version string is rejected even when it is identical, repository included.
                    int indexOfEntryWithSameNameAndVersion = entries!.FindIndex(e => e.ArtifactId.Name.Equals(entry.ArtifactId.Name) && e.ArtifactId.Version.VersionString.Equals(entry.ArtifactId.Version.VersionString) );
                    if (indexOfEntryWithSameNameAndVersion >= 0)
                    {
                        var dupeEntry = entries![indexOfEntryWithSameNameAndVersion];
                        throw new InvalidManifestException(
                            $"Conflicting manifest entries for '{artifactName}'\n" +
                            $"{dupeEntry.SourceLocation}:\n  {dupeEntry}\n" +
                            $"{entry.SourceLocation}:\n  {entry}"
                            );
                    }
                }
            }
            else
            {
                entries = new List<Entry>();
            }

            entries!.Add(entry);
            // For a new name this stores the fresh list; for an existing name it stores the same
            // list object again.
            m_Entries[artifactName] = entries;

            // Entries added one by one with a path also register that path, once.
            if (entry.SourcePath is not null && !m_SourceFiles.Contains(entry.SourcePath))
            {
                m_SourceFiles.Add(entry.SourcePath);
            }
        }

        /// <summary>
        /// Adds entries from a number of manifest files.
        /// </summary>
        public void Add(IEnumerable<NPath> paths)
        {
            foreach (var path in paths)
            {
                Add(path);
            }
        }

        /// <summary>
        /// Adds entries from a manifest file.
        /// </summary>
        public void Add(NPath path)
        {
            var allBytes = path.ReadAllBytes();
            // The bytes EF BB BF are the UTF-8 byte order mark; a file starting with them is
            // rejected rather than having the mark stripped.
            if (allBytes.Length >= 3 && allBytes[0] == 0xEF && allBytes[1] == 0xBB && allBytes[2] == 0xBF)
            {
                throw new InvalidManifestException($"{path}: file has UTF-8 BOM, which is not allowed in Stevedore manifest files for compatibility reasons");
            }

            using (var reader = new StringReader(Encoding.UTF8.GetString(allBytes)))
                AddFromManifest(reader, path);
        }

        /// <summary>
        /// Adds entries from text that is formatted like a manifest file.
        /// </summary>
        public void AddFromText(string manifestText)
        {
            using (var reader = new StringReader(manifestText))
                AddFromManifest(reader, null);
        }

        private void AddFromManifest(StringReader reader, NPath sourcePath)
        {
            ThrowIfFrozen();

            // Entry is a struct, so this one value is reused for every line and Add receives a
            // copy each time; RepoName and ArtifactId are overwritten before each Add.
            var entry = new Entry { SourcePath = sourcePath, SourceLineNumber = 0 };

            if (sourcePath is not null)
            {
                m_SourceFiles.Add(sourcePath);
            }

            while (true)
            {
                var line = reader.ReadLine();
                if (line is null)
                    break;

                // Incremented before matching, so line numbers start at 1 and include blank and
                // comment lines.
                ++entry.SourceLineNumber;
                var match = k_ManifestLine.Match(line);
                // Example: "myrepo: some-id" matches as an entry, "# note" and blank lines match
                // as ignorable, but "myrepo:some-id" fails because the colon must be followed by
                // whitespace.
                if (!match.Success)
                {
                    throw new InvalidManifestException($"{entry.SourceLocation}: syntax error");
                }

                // Group 1 succeeds only for the entry alternative; comment and blank lines move on
                // to the next line.
                if (match.Groups[1].Success)
                {
                    var repoName = match.Groups[1].Value;
                    var artifactIdString = match.Groups[2].Value;
                    try
                    {
                        entry.RepoName = new RepoName(repoName);
                        entry.ArtifactId = new ArtifactId(artifactIdString);
                    }
                    catch (InvalidNameException ex)
                    {
                        // Name validation errors are rethrown with the file and line prefixed.
                        throw new InvalidManifestException($"{entry.SourceLocation}: {ex.Message}", ex);
                    }

                    Add(entry);
                }
            }
        }

        /// <summary>
        /// In unique mode each list holds one entry, so taking element 0 loses nothing.
        /// </summary>
        public IReadOnlyDictionary<ArtifactName, Entry> GetUniqueEntries()
        {
            if (!EnforceUniqueArtifactNames)
            {
                throw new InvalidManifestException(
                    "Ambiguous entry request: The manifest is allowed to have multiple versions of artifacts." +
                    "Please use 'Manifest.GetEntries(ArtifactName name)' to retrieve specifically instead of Manifest.Entries.");
            }
            return m_Entries.Select(e => new KeyValuePair<ArtifactName, Entry>(e.Key, e.Value[0])).ToDictionary(e => e.Key, e => e.Value);
        }

        /// <summary>
        /// Scans all keys with ==; an unknown name yields an empty sequence rather than an error.
        /// </summary>
        public IEnumerable<Entry> GetEntries(ArtifactName name)
        {
            return m_Entries.Where(e => e.Key == name).SelectMany(e => e.Value);
        }

        public string ToTextFormat()
        {
            var sb = new StringBuilder();

            // Sorted ordinally by the name's Value; each line is RepoName, ": " and the
            // ArtifactId, ending in '\n'. Goes through Entries, so it throws in non-unique mode.
            foreach (var keyValuePair in Entries.OrderBy(e => e.Key.Value, StringComparer.Ordinal))
            {
                sb.Append(keyValuePair.Value);
                sb.Append('\n');
            }

            return sb.ToString();
        }
    }
}
