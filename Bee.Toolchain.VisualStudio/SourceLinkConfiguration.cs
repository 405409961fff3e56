/*
 * Collects mappings from local paths to remote paths and writes them as a JSON file with a
 * "documents" object, which a build action produces at a chosen path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using NiceIO;
using Bee.Core;
using Bee.Stevedore;
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.VisualStudio
{
    public class SourceLinkConfiguration : IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Sorted with an invariant-culture comparer so the JSON has the same key order on every
        /// run, keeping the written file stable. Adding the same local path twice throws.
        /// </summary>
        private readonly SortedDictionary<string, string> _mappings = new(StringComparer.InvariantCulture);

        public void Add(string localPath, string remotePath)
        {
            _mappings.Add(localPath, remotePath);
        }

        /// <summary>
        /// Only the mappings added before this call are serialized. The file is written later by
        /// the backend action, not here.
        /// </summary>
        public NPath Setup(NPath targetPath)
        {
            var json = JsonSerializer.Serialize(new { documents = _mappings });

            Backend.Current.AddWriteTextAction(new WriteTextArgs
            {
                Output = targetPath,
                Content = json
            });

            return targetPath;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, string>>) _mappings).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, string>>) _mappings).GetEnumerator();
        }
    }
}
