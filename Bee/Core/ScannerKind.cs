/*
 * Declares an enum with two members, Generic and Cpp, and no behavior.
 */
namespace Bee.Core;

public enum ScannerKind
{
    Generic,
    Cpp
}
