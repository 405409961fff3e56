/*
 * Supplies one downloadable CUDA 12.0.1 SDK for x64, backed by a Stevedore artifact. If the named
 * repository is blocked, it yields nothing.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Stevedore.Program;
using Bee.Toolchain.VisualStudio.CUDAVersions;
using JetBrains.Annotations;

namespace Bee.Toolchain.VisualStudio;

[UsedImplicitly]
public class CudaSdkProvider : SdkProvider<CUDASdk>
{
    public override IEnumerable<CUDASdk> Provide()
    {
        if (((RepoName)"unity-internal").IsBlocked())
            yield break;

        const string CUDAToolkitVersion = "12.0.1";

        const string StevedoreArtifactName = "cuda12-toolchain/cuda12.0_822e8f77d7c3c52699b9591959e2a4b2fe9675e1d7d02b95cb632bfb51c0dec3.7z";
        // Marked downloadable so that architecture support is judged without the artifact being
        // present on disk.
        yield return new CUDASdk(CUDAInstallation.From(new Version(CUDAToolkitVersion), StevedoreArtifact.UnityInternal(StevedoreArtifactName)), new x64Architecture(), isDownloadable: true);
    }
}
