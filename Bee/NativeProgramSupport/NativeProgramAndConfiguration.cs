/*
 * Pairs a native program with one configuration to reach its resolved properties.
 */
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public record NativeProgramAndConfiguration(NativeProgram Program, NativeProgramConfiguration Config)
    {
        /// <summary>
        /// Looked up on every access, not stored.
        /// </summary>
        public ResolvedNativeProgramProperties ResolvedNativeProgramProperties => Program.ResolvedPropertiesFor(Config);
    }

    /// <summary>
    /// Library.Source serves as the program.
    /// </summary>
    public record NativeProgramAsLibraryAndConfiguration(NativeProgramAsLibrary Library, NativeProgramConfiguration Config)
        : NativeProgramAndConfiguration(Program: Library.Source, Config);
}
