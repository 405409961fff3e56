/*
 * Declares two option enums that hold named values only, with no behavior.
 */
namespace Bee.Toolchain.GNU
{
    public enum VersionMode
    {
        Default,
        Undefined,
        Defined
    }

    public enum FunctionOutlining
    {
        CompilerDefault,
        On,
        Off,
        /// <summary>
        /// Alias with the same value 0 as CompilerDefault, which is also the value of
        /// default(FunctionOutlining).
        /// </summary>
        Default = CompilerDefault
    }
}
