/*
 * Represents the EmbeddedLinux build target, a platform that reports POSIX support.
 */
namespace Bee.Core
{
    public class EmbeddedLinuxPlatform : Platform
    {
        public override bool HasPosix => true;
    }
}
