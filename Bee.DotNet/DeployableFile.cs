/*
 * Turns any use of Bee.DotNet.DeployableFile into a compile error naming Bee.Core.DeployableFile.
 */
using System;
using Bee.Core;

namespace Bee.DotNet
{
    /// <summary>
    /// Passing true makes any use an error rather than a warning.
    /// </summary>
    [Obsolete("Bee.DotNet." + nameof(DeployableFile) + " moved to Bee.Core." + nameof(DeployableFile) + ". (UnityUpgradable) -> [Bee.Core] Bee.Core." + nameof(DeployableFile), true)]
    class DeployableFile
    {
    }
}
