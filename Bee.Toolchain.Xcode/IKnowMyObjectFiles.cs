/*
 * Lets a built native program report its object file paths and produce a copy that uses a
 * different set of paths.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    internal interface IKnowMyObjectFiles
    {
        NPath[] ObjectFilePaths { get; }
        BuiltNativeProgram WithObjectFilePaths(NPath[] objectFilePaths);
    }
}
