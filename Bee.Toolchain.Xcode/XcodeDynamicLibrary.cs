/*
 * Represents a dynamic library from the Xcode toolchain that also carries a list of object file
 * paths, which it reports through IKnowMyObjectFiles. WithObjectFilePaths returns a new instance
 * with the same binary, dependencies and symbols. The hand-written ToString, PrintMembers, Equals,
 * GetHashCode and copy constructor include that list in the record's printing, equality and
 * copying.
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
    internal record XcodeDynamicLibrary :
        DynamicLibrary,
        IKnowMyObjectFiles
    {
        NPath[] objectFilePaths;

        public XcodeDynamicLibrary(DeployableFile path, PrecompiledLibrary[] dynamicLibraryDependencies = null, IDeployable[] symbols = null, NPath[] objectFilePaths = null)
            : base(path, dynamicLibraryDependencies, symbols)
        {
            // A null argument becomes an empty array, so ObjectFilePaths never returns null for
            // instances created through this constructor.
            this.objectFilePaths = objectFilePaths ?? Array.Empty<NPath>();
        }

        public BuiltNativeProgram WithObjectFilePaths(NPath[] objectFilePaths)
        {
            return new XcodeDynamicLibrary(MainBinary, LibraryDependencies.Deployables.ToArray(), Symbols.Deployables.ToArray(), objectFilePaths);
        }

        public NPath[] ObjectFilePaths => objectFilePaths;

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("XcodeDynamicLibrary");
            builder.Append(" { ");
            // PrintMembers below always returns true, which gives the shape XcodeDynamicLibrary {
            // base members, ObjectFilePaths = ... }.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("ObjectFilePaths = ");
            builder.Append(ObjectFilePaths);
            return true;
        }

        /// <summary>
        /// The array is hashed and compared by reference, so two instances holding equal paths in
        /// separate arrays hash and compare as different.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<NPath[]>.Default.GetHashCode(objectFilePaths);
        public virtual bool Equals(XcodeDynamicLibrary other) => (object)this == other ||
            base.Equals(other) && EqualityComparer<NPath[]>.Default.Equals(objectFilePaths, other.objectFilePaths);
        protected XcodeDynamicLibrary(XcodeDynamicLibrary original) : base(original) => objectFilePaths = original.objectFilePaths;
    }
}
