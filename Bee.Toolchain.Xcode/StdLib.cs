/*
 * Lists the C++ standard libraries an Xcode toolchain can choose as its default.
 */
namespace Bee.Toolchain.Xcode
{
    public enum StdLib
    {
        libcpp,
        libstdcpp
    }
}
