/*
 * Represents an executable from the Xcode toolchain that also holds the object file paths it
 * reports through IKnowMyObjectFiles. Its members follow the dynamic library variant:
 * WithObjectFilePaths builds a replacement instance that keeps the binary, dependencies and
 * symbols. The custom printing, equality, hashing and copy constructor all include the object file
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.NativeProgramSupport.Building.FluentSyntaxHelpers;
using NiceIO;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.Xcode
{
    internal record XcodeExecutable :
        Executable,
        IKnowMyObjectFiles
    {
        NPath[] objectFilePaths;

        public XcodeExecutable(DeployableFile path, PrecompiledLibrary[] libraryDependencies = null, IDeployable[] symbols = null, NPath[] objectFilePaths = null)
            : base(path, libraryDependencies, symbols)
        {
            this.objectFilePaths = objectFilePaths ?? Array.Empty<NPath>();
        }

        public BuiltNativeProgram WithObjectFilePaths(NPath[] objectFilePaths)
        {
            // Only the object file list is replaced, and the current instance is left unchanged.
            return new XcodeExecutable(MainBinary, LibraryDependencies.Deployables.ToArray(), Symbols.Deployables.ToArray(), objectFilePaths);
        }

        public NPath[] ObjectFilePaths => objectFilePaths;

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("XcodeExecutable");
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            // Base members print first, and the comma is added only when the base wrote something.
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("ObjectFilePaths = ");
            builder.Append(ObjectFilePaths);
            return true;
        }

        public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<NPath[]>.Default.GetHashCode(objectFilePaths);
        /// <summary>
        /// The arrays compare by reference here, not element by element.
        /// </summary>
        public virtual bool Equals(XcodeExecutable other) => (object)this == other ||
            base.Equals(other) && EqualityComparer<NPath[]>.Default.Equals(objectFilePaths, other.objectFilePaths);
        /// <summary>
        /// Used by with-expressions, so the copy shares the same array instance as the original.
        /// </summary>
        protected XcodeExecutable(XcodeExecutable original) : base(original) => objectFilePaths = original.objectFilePaths;
    }
}
