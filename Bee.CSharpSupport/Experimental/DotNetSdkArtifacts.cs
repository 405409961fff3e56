/*
 * Describes .NET SDKs for the build: two are fetched as prebuilt archives chosen per host
 * platform, and one is read from a directory the caller supplies. Each passes a fixed version and
 * a root path to DotNetSdk, and reports its SDK folder as "sdk/" followed by that version. The
 * fetched variants build their artifact inside the Artifact getter and pass its Path to the base
 * constructor, so each instance is tied to the archive for the current host.
 */
using Bee.DotNet;
using Bee.Core.Stevedore;
using Bee.Stevedore;
using Bee.Tools;
using NiceIO;

namespace Bee.CSharpSupport.Experimental
{
    class DotNet7SdkFromSteve : DotNetSdk
    {
        /// <summary>
        /// Built from Version; for this class it gives "sdk/7.0.102".
        /// </summary>
        public override NPath SdkSubDirectory => Path.Combine($"sdk/{Version}");

        /// <summary>
        /// Artifact is evaluated during construction, which selects the archive for the running
        /// host before the base class sees the path.
        /// </summary>
        public DotNet7SdkFromSteve() : base(new System.Version(7,0,102), Artifact.Path)
        {
        }

        internal static StevedoreArtifact Artifact
        {
            get
            {
                // HostPlatform.Pick chooses one of five archive names: Linux x64, macOS x64, macOS
                // arm64, Windows x64 or Windows arm64. A new artifact object is created on every
                // read.
                return new StevedoreArtifact(Program.RepoName.Public, new Program.ArtifactId(HostPlatform.Pick(
                    linux: "dotnet-sdk-linux-x64/7.0.102-5bfc24e_3efaad506e5f5e012e26d045a55b9f1a98581f629c77713bfae6444486279d42.7z",
                    osx: "dotnet-sdk-osx-x64/7.0.102-5bfc24e_5efd97a9a682e4021f3c0ad74cc64c9c2929c79bd774ce4f26eb660bcf633a7e.7z",
                    macarm: "dotnet-sdk-osx-arm64/7.0.102-5bfc24e_5c9158537602a51d330206e613f0dff64db06e110c972bf63d6254cef4242408.7z",
                    windows: "dotnet-sdk-win-x64/7.0.102-5bfc24e_031dcc8de70396f7784782c9d8b1f57b10bed531b2a889cb139db59c180d56f3.7z",
                    windowsarm: "dotnet-sdk-win-arm64/7.0.102-5bfc24e_9511212389b21becd6fc1a82bc3e4381a8186ba183f50bf7ce771357abe6bcde.7z")));
            }
        }
    }
    
    class DotNet8SdkFromSteve : DotNetSdk
    {
        public override NPath SdkSubDirectory => Path.Combine($"sdk/{Version}");

        /// <summary>
        /// Same pattern as the 7.0 variant, with version 8.0.100, so SdkSubDirectory gives
        /// "sdk/8.0.100".
        /// </summary>
        public DotNet8SdkFromSteve() : base(new System.Version(8,0,100), Artifact.Path)
        {
        }

        internal static StevedoreArtifact Artifact
        {
            get
            {
                return new StevedoreArtifact(Program.RepoName.Public, new Program.ArtifactId(HostPlatform.Pick(
                    linux: "dotnet-sdk-linux-x64/8.0.100-f602835_bbdcc4c2123dc3143b6b73e869213ce0ad947f5dd254387b05bf853e914541d0.7z",
                    osx: "dotnet-sdk-osx-x64/8.0.100-f602835_9cecec0217ac7b842e2b9b0757e1e3e26d4a3fa59f30df2b7bb4320b4fa8f1db.7z",
                    macarm: "dotnet-sdk-osx-arm64/8.0.100-f602835_a8d5f37d1529a577e93e5753d49853a9bb2368427b94369f4715df1e02f409a3.7z",
                    windows: "dotnet-sdk-win-x64/8.0.100-d2df968_8008763f570f437ea397b2b49b64a2e4104006022cb13055f6f8ce0f48f80436.7z",
                    windowsarm: "dotnet-sdk-win-arm64/8.0.100-f602835_a1fd3e6efe6f27e53c4bb1a0e09e0f80f0b54d040fff4fb4615b9835501781e9.7z")));
            }
        }
    }
    
    class DotNet8SdkWithWasm : DotNetSdk
    {
        public override NPath SdkSubDirectory => Path.Combine($"sdk/{Version}");

        /// <summary>
        /// The SDK root comes from the caller rather than from a fetched artifact. The version is
        /// fixed at 8.0.100 whatever that path contains.
        /// </summary>
        public DotNet8SdkWithWasm(NPath path) : base(new System.Version(8,0,100), path)
        {
        }
    }
}
