using Bee.Core;

namespace Bee.Toolchain.LLVM
{
    /// <summary>
    /// Values are numbered 0, 1, 2 explicitly, so casts from stored integers keep their meaning.
    /// </summary>
    public enum LTOMode
    {
        /// <summary>
        /// No link-time optimization; zero is also the enum's default value.
        /// </summary>
        None = 0,
        /// <summary>
        /// Link Time Optimization: Thin. Faster linking than LTOMode.Full, decent perf against it.
        /// </summary>
        Thin = 1,
        /// <summary>
        /// Link Time Optimization: Full. Linking is slower than all other modes, but best perf.
        /// </summary>
        Full = 2
    }
}
