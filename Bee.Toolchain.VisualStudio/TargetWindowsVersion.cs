/*
 * Describes a Windows version a build targets, pairing a display name with the values for the
 * Windows SDK _WIN32_WINNT and NTDDI_VERSION macros. Equality, hashing and ordering all look only
 * at the NTDDI value, so versions compare by how new they are. Instances come only from the static
 * fields, because the constructor is private.
 */
using System;

namespace Bee.Toolchain.VisualStudio
{
    public readonly partial struct TargetWindowsVersion :
        IEquatable<TargetWindowsVersion>,
        IComparable<TargetWindowsVersion>
    {
        public readonly string NiceName;
        /// <summary>
        /// Several Windows 10 entries share 0x0A00 here, so this field alone cannot tell them
        /// apart. NtDdiDefine is the one that does.
        /// </summary>
        public readonly ushort WinVerDefine;
        public readonly uint NtDdiDefine;

        public static readonly TargetWindowsVersion Windows7 = 
            new TargetWindowsVersion("Win7", _WIN32_WINNT_WIN7, NTDDI_WIN7);

        public static readonly TargetWindowsVersion Windows8 = 
            new TargetWindowsVersion("Win8", _WIN32_WINNT_WIN8, NTDDI_WIN8);

        public static readonly TargetWindowsVersion Windows8_1 =
            new TargetWindowsVersion("Win81", _WIN32_WINNT_WINBLUE, NTDDI_WINBLUE);

        /// <summary>
        /// The Windows 10 entries differ in NtDdiDefine, which separates builds that share the
        /// 0x0A00 WinVerDefine value.
        /// </summary>
        public static readonly TargetWindowsVersion Windows10_10240 =
            new TargetWindowsVersion("TH1", _WIN32_WINNT_WIN10, NTDDI_WIN10);

        public static readonly TargetWindowsVersion Windows10_18362 =
            new TargetWindowsVersion("19H1", _WIN32_WINNT_WIN10, NTDDI_WIN10_19H1);

        public static readonly TargetWindowsVersion Windows10_19041 =
            new TargetWindowsVersion("VB", _WIN32_WINNT_WIN10, NTDDI_WIN10_VB);

        public static readonly TargetWindowsVersion Windows10_20348 =
            new TargetWindowsVersion("FE", _WIN32_WINNT_WIN10, NTDDI_WIN10_FE);

        /// <summary>
        /// Private so callers cannot build values outside the predefined set.
        /// </summary>
        private TargetWindowsVersion(string niceName, ushort winverDefine, uint ntddiDefine)
        {
            NiceName      = niceName;
            WinVerDefine  = winverDefine;
            NtDdiDefine   = ntddiDefine;
        }

        public override string ToString() => NiceName;
        /// <summary>
        /// Hashes the same field that the operators compare, so values that are equal under == also
        /// hash the same.
        /// </summary>
        public override int GetHashCode() => NtDdiDefine.GetHashCode();
        /// <summary>
        /// For example, Windows10_18362 (0x0A000007) sorts before Windows10_19041 (0x0A000008), and
        /// Windows8_1 (0x06030000) sorts before both.
        /// </summary>
        public int CompareTo(TargetWindowsVersion other) => NtDdiDefine.CompareTo(other.NtDdiDefine);

        /// <summary>
        /// NiceName is ignored here, so two values with different names but the same NTDDI value
        /// count as equal.
        /// </summary>
        public static bool operator ==(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine == b.NtDdiDefine;
        public static bool operator !=(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine != b.NtDdiDefine;
        public static bool operator  <(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine <  b.NtDdiDefine;
        public static bool operator  >(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine >  b.NtDdiDefine;
        public static bool operator <=(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine <= b.NtDdiDefine;
        public static bool operator >=(in TargetWindowsVersion a, in TargetWindowsVersion b) => a.NtDdiDefine >= b.NtDdiDefine;

        /// <summary>
        /// Each NTDDI value puts the major and minor version in the high bytes and the Windows 10
        /// release in the low bits, so plain unsigned comparison gives release order.
        /// </summary>
        public const uint NTDDI_WIN7 = 0x06010000; // Windows 7
        public const uint NTDDI_WIN8 = 0x06020000; // Windows 8
        public const uint NTDDI_WINBLUE = 0x06030000; // Windows 8.1

        public const uint NTDDI_WIN10 = 0x0A000000; // Windows 10.0.10240
        public const uint NTDDI_WIN10_TH2 = 0x0A000001; // Windows 10.0.10586
        public const uint NTDDI_WIN10_RS1 = 0x0A000002; // Windows 10.0.14393
        public const uint NTDDI_WIN10_RS2 = 0x0A000003; // Windows 10.0.15063
        public const uint NTDDI_WIN10_RS3 = 0x0A000004; // Windows 10.0.16299
        public const uint NTDDI_WIN10_RS4 = 0x0A000005; // Windows 10.0.17134
        public const uint NTDDI_WIN10_RS5 = 0x0A000006; // Windows 10.0.17763
        public const uint NTDDI_WIN10_19H1 = 0x0A000007; // Windows 10.0.18362
        public const uint NTDDI_WIN10_VB = 0x0A000008; // Windows 10.0.19041
        public const uint NTDDI_WIN10_MN = 0x0A000009; // Windows 10.0.19041
        public const uint NTDDI_WIN10_FE = 0x0A00000A; // Windows 10.0.20348
        public const uint NTDDI_WIN10_CO = 0x0A00000B; // Windows 10.0.22000
        public const uint NTDDI_WIN10_NI = 0x0A00000C;

        public const ushort _WIN32_WINNT_WIN7 = 0x0601;
        public const ushort _WIN32_WINNT_WIN8 = 0x0602;
        public const ushort _WIN32_WINNT_WINBLUE = 0x0603;
        public const ushort _WIN32_WINNT_WIN10 = 0x0A00;
    }
}
