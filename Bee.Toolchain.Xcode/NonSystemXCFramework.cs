/*
 * Describes a framework that sits inside an XCFramework bundle, passing the bundle to the base
 * record and keeping the path of the chosen framework inside it separately.
 */
using Bee.Core;
using Bee.Tools;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public sealed record NonSystemXCFramework : NonSystemFramework
    {
        private readonly NPath frameworkPath;

        public NPath FrameworkPath => frameworkPath;

        /// <summary>
        /// Wraps a directory path in a local file bundle, then uses the bundle-based constructor.
        /// </summary>
        public NonSystemXCFramework(NPath xcFrameworkPath, NPath frameworkPath)
            : this(new LocalFileBundle(xcFrameworkPath), frameworkPath)
        {
        }

        public NonSystemXCFramework(IFileBundle xcFrameworkBundle, NPath frameworkPath) : base(xcFrameworkBundle, true)
        {
            this.frameworkPath = frameworkPath;
        }
    }
}
