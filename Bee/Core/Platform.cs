/*
 * Platform subclasses that fix whether each target has POSIX support, and for a few targets
 * override the display name. GameCorePlatform derives a short name from the base Name through
 * StripStart with "GameCore". Its generation and suffix hooks are empty strings unless a subclass
 * overrides them.
 */
using Bee.Tools;
using JetBrains.Annotations;
using NiceIO;


namespace Bee.Core
{
    public class UniversalWindowsPlatform : Platform
    {
        public override bool HasPosix => false;
        public override string DisplayName => "UWP";
    }

    public class SwitchPlatform : Platform
    {
        public override bool HasPosix => false;
    }

    public class Switch2Platform : Platform
    {
        public override bool HasPosix => true;
    }




    public class XboxOnePlatform : Platform
    {
        public override bool HasPosix => false;
    }

    public class PS4Platform : Platform
    {
        public override bool HasPosix => true;
    }


    public class PSVitaPlatform : Platform
    {
        public override bool HasPosix => true;
        public override string DisplayName => "Vita";
    }




    public class AndroidPlatform : Platform
    {
        public override bool HasPosix => true;
    }


    public class WebGLPlatform : Platform
    {
        /// <summary>
        /// Initialized once per instance rather than computed on each read, but the property is
        /// getter-only, so it stays true.
        /// </summary>
        public override bool HasPosix { get; } = true;
    }





    public class WindowsGamesPlatform : Platform
    {
        public override bool HasPosix => false;
    }

    public class GameCorePlatform : WindowsGamesPlatform
    {
        public override bool HasPosix => false;
        public string PlatformShortName => Name.StripStart("GameCore");
        public virtual string PlatformGeneration => string.Empty;
        public virtual string PlatformShortSuffix => "";
    }
}
