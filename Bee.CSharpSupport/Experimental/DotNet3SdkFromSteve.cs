/*
 * Describes an SDK of version 3.1.101 whose root is the path of an artifact picked per host
 * platform, with the SDK files under the sdk/3.1.101 subdirectory.
 */
using System;
using Bee.Core.Stevedore;
using Bee.Stevedore;
using NiceIO;
using Bee.Tools;

namespace Bee.CSharpSupport.Experimental;

internal class DotNet3SdkFromSteve : DotNetSdk
{
    protected override NPath SdkSubDirectory => Path.Combine("sdk/3.1.101");

    /// <summary>
    /// The artifact's path is resolved here and passed to the base as the SDK root.
    /// </summary>
    public DotNet3SdkFromSteve() : base(new Version(3, 1, 101), Artifact.Path)
    {}

    private static StevedoreArtifact Artifact
    {
        get
        {
            // Pick chooses one of the three archive names to suit the host platform.
            var zipInfo = HostPlatform.Pick("dotnet-sdk-linux/3.1.101_2ceaca2006865fa07c61656fa660aa8ef6ea00711115a45aee59c9dd6f7b6fc0.zip", "dotnet-sdk-osx/3.1.101_4184d00d9763dd13255b947f888bf670f385b71f53b6a1aa006903f3ec080fa5.zip", "dotnet-sdk-win/3.1.101_6cc2ccfec6e4f9e760a7a9d03cd822bbb1671c07960b8a95195205018f3a13cb.zip");
            var stevedoreRepoName = Bee.Stevedore.Program.RepoName.Public;
            var stevedoreArtifactId = new Bee.Stevedore.Program.ArtifactId(zipInfo);
            return new StevedoreArtifact(stevedoreRepoName, stevedoreArtifactId, null);
        }
    }
}
