using Bee.Core;

namespace Bee.NativeProgramSupport
{
    /// <summary>
    /// Provides an API to query whether the current <see cref="NativeProgramConfiguration"/> represents a build for the EmbeddedLinux platform
    /// </summary>
    public static class EmbeddedLinuxNativeProgramConfigurationExtensions
    {
        /// <summary> Whether or not the toolchain configuration is using an EmbeddedLinux SDK</summary>
        public static bool IsEmbeddedLinux(NativeProgramConfiguration c) => c.ToolChain.Platform is EmbeddedLinuxPlatform;

        /// <summary>Whether the toolchain configuration is an EmbeddedLinux platform, Intel architecture</summary>
        public static bool IsEmbeddedLinuxIntel(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is IntelArchitecture;

        /// <summary>Whether the toolchain configuration is an EmbeddedLinux platform, IntelArchithecture architecture, 32-bit</summary>
        public static bool IsEmbeddedLinuxIntel32(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is x86Architecture;

        /// <summary>Whether the toolchain configuration is an EmbeddedLinux platform, IntelArchithecture architecture, 64-bit</summary>
        public static bool IsEmbeddedLinuxIntel64(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is x64Architecture;

        /// <summary>
        /// Matches any ARM architecture type. The two checks below narrow it to ARMv7 for 32-bit
        /// and Arm64 for 64-bit.
        /// </summary>
        public static bool IsEmbeddedLinuxArm(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is ArmArchitecture;

        /// <summary>
        /// 32-bit ARM means ARMv7Architecture here, so another 32-bit ARM type fails this check.
        /// </summary>
        public static bool IsEmbeddedLinuxArm32(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is ARMv7Architecture;

        /// <summary>
        /// Arm64Architecture alone counts as 64-bit ARM; this check and the ARMv7 one are exclusive
        /// only if neither type derives from the other.
        /// </summary>
        public static bool IsEmbeddedLinuxArm64(NativeProgramConfiguration c) => IsEmbeddedLinux(c) && c.ToolChain.Architecture is Arm64Architecture;
    }
}
