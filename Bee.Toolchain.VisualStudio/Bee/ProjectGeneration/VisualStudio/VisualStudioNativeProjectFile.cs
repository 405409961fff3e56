/*
 * Describes an already-generated native Visual Studio project so it can take part in solution
 * generation. It holds the path, name, GUID and configurations, and reports no project
 * dependencies. It also maps a native configuration's platform and architecture to the Visual
 * Studio platform string. Setup does no work and just returns the existing path.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.VisualStudioSolution;
using Bee.NativeProgramSupport;

namespace Bee.ProjectGeneration.VisualStudio
{
    public class VisualStudioNativeProjectFile : IProjectFile
    {
        public NPath Path { get; }

        public string Name { get; }

        public Guid Guid { get; }

        public VisualStudioNativeProjectFile(NPath path, string name, IEnumerable<IProjectConfiguration> configurations)
            : this(path, name, configurations, Guid.Empty)
        {
        }

        public VisualStudioNativeProjectFile(NPath path, string name, IEnumerable<IProjectConfiguration> configurations, Guid guid)
        {
            Path = path;
            Name = name;
            // An empty GUID means none was given, so one is derived from the name instead; the
            // three-argument constructor always goes this way.
            Guid = guid != Guid.Empty ? guid : ProjectGenerationUtils.GuidForName(name);
            // ToArray fixes the configurations at construction, so later changes to the passed
            // sequence are not seen here.
            Configurations = configurations.ToArray();
        }

        public IProjectConfiguration[] Configurations { get; }
        public IEnumerable<IProjectFile> Dependencies => Array.Empty<IProjectFile>();
        public bool IsGenerated => true;
        public string GuidForProjectKind => "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";

        public NPath Setup() => Path;

        public string VisualStudioProjectPlatformIdentifierFor(IProjectConfiguration configuration)
        {
            // Only NativeProgramConfiguration carries the platform and toolchain needed here; any
            // other configuration type throws.
            var nativeCfg = configuration as NativeProgramConfiguration;
            if (nativeCfg != null)
                return PlatformIdentifierFor(nativeCfg.Platform, nativeCfg.ToolChain.Architecture);
            else
                throw new ArgumentException("Don't know how to get identifier for a configuration object of type " +
                                            configuration.GetType().FullName);
        }

        public static string PlatformIdentifierFor(Platform platform, Architecture architecture)
        {
            // PS4 is checked first. Windows and UWP then map by architecture, e.g. x86 gives Win32
            // and Arm64 gives ARM64. Any other platform falls back to x64 whatever its
            // architecture.
            if (platform is PS4Platform)
                return "ORBIS";

            if (platform is WindowsPlatform || platform is UniversalWindowsPlatform)
            {
                switch (architecture)
                {
                    case x86Architecture _: return "Win32";
                    case x64Architecture _: return "x64";
                    case ARMv7Architecture _: return "ARM";
                    case Arm64Architecture _: return "ARM64";
                    default:
                        // Windows or UWP with an architecture not listed above throws rather than
                        // guessing a platform string.
                        throw new ArgumentException($"Don't know the Visual Studio platform identifier for architecture {architecture}.", nameof(architecture));
                }
            }

            return "x64";
        }
    }
}
