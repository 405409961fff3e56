using System;

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Exception type thrown when a manifest entry is bad, e.g. when parsing an invalid manifest file or reading from an Artifact with no files.
    /// </summary>
    public class InvalidManifestException : Exception
    {
        /// <summary>
        /// Thrown for bad manifest content; parser errors prefix the message with "path:line".
        /// </summary>
        public InvalidManifestException(string message, Exception? inner = null) : base(message, inner) {}
    }
}
