using System;

namespace Bee.Stevedore.Program
{
    /** Indicate some artifact was not found in a configured repository. */
    public class UnavailableRepositoryException : HumaneException
    {
        public UnavailableRepositoryException(string message, Exception inner = null)
            : base(message, inner) {}

        /// <summary>
        /// Wraps this exception as the inner one and keeps its message after the artifact
        /// description.
        /// </summary>
        public UnavailableRepositoryException CannotDownload(string artifactDescription)
        {
            return new UnavailableRepositoryException($"Cannot download '{artifactDescription}'. {Message}", this);
        }
    }
}
