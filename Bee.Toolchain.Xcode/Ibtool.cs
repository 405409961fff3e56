/*
 * Registers a single build action that runs ibtool to compile the input file into the target in
 * binary1 format, then returns the target path for later steps.
 */
using Bee.Core;
using Bee.Tools;
using NiceIO;
using Newtonsoft.Json.Linq;

namespace Bee.Toolchain.Xcode
{
    public static class Ibtool
    {
        public static NPath Setup(NPath inputFile, NPath targetFile)
        {
            Backend.Current.AddAction(
                "XcodeIbtool",
                new[] {targetFile},
                new[] {inputFile},
                "ibtool",
                new[] { "--output-format binary1", "--compile", targetFile.InQuotes(SlashMode.Forward), inputFile.InQuotes(SlashMode.Forward) });

            return targetFile;
        }
    }
}
