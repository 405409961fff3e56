/*
 * Environment variable name, nullable value, and whether it affects build outputs.
 */
#nullable enable

namespace Bee.TundraBackend
{
    internal record EnvVar(string Variable, string? Value, bool AffectsOutputs)
    {
      
    }
}
