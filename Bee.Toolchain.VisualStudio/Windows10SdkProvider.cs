/*
 * Lists the downloadable Windows 10 SDK artifacts. When the named artifact repository is blocked,
 * it yields nothing.
 */
namespace Bee.Toolchain.VisualStudio
{
    using System.Collections.Generic;
    using Bee.Core;
    using Bee.Core.Stevedore;
    using Bee.NativeProgramSupport;
    using Bee.Stevedore.Program;
    using JetBrains.Annotations;
    using NiceIO;

    [UsedImplicitly]
    public class Windows10SdkProvider : SdkProvider<Windows10Sdk>
    {
        public override IEnumerable<Windows10Sdk> Provide()
        {
            // Checked on the first MoveNext, before any artifact object is built, so a blocked
            // repository gives an empty sequence.
            if (((RepoName)"unity-internal").IsBlocked())
                yield break;

            // Each SDK is built without an explicit version, so the version comes from parsing the
            // artifact's VersionString. Entries come lazily in exactly this listed order and are
            // not sorted by version.
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk/10.0.10586.0_913ab7b550148fb64e28886ff7a607d32449213a702c46c536c972dc00a688ec.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk/10.0.17134.0_d216a6d7786abc20abe5dc143a5b67eb7f6e62ae87e02ca9cd577b046baf2bc2.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk/10.0.18362.0_3184cc7acd9b5efde4adb78a83ff79a576b1f7710192b726c40cf0c0453296e6.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk/10.0.19041.0_432eda87d99f6529b15f0d635af568b0301f04d5b34153d67dccb8389a18f578.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk/10.0.20348.0_8cb4d91820c65a64afe1334d10030be15e9bab61c5dd3ef89daffe178787bdfa.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk_gdk/10.0.22621.0_e14ef744a2667a9b20b0462a0f038e8cedc5a385f8b422c62ab82aa4b201d04d.7z"));
            yield return new Windows10Sdk(StevedoreArtifact.UnityInternal("win10sdk_gdk/10.0.22000.0_ce15e68657a9d44b0ef9b637ea57d3821832d53b5f048074c53b1ee74737191f.7z"));
        }
    }
}
