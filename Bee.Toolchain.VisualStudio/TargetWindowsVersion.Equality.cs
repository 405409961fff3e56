/*
 * Equality of Windows target versions, decided by NtDdiDefine alone.
 */
namespace Bee.Toolchain.VisualStudio
{
    public readonly partial struct TargetWindowsVersion
    {
        /// <summary>
        /// No other member is compared, so any two values with the same NtDdiDefine are equal.
        /// </summary>
        public bool Equals(TargetWindowsVersion other) => NtDdiDefine == other.NtDdiDefine;
    }
}
