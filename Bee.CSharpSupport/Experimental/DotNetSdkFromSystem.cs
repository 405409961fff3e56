using System;
using NiceIO;

namespace Bee.CSharpSupport.Experimental;

/// <summary>
/// Describes an SDK at a caller-supplied path whose SDK directory is named after its version.
/// </summary>
internal class DotNetSdkFromSystem : DotNetSdk
{
    /// <summary>
    /// A version of 3.1.101 gives the subdirectory sdk/3.1.101.
    /// </summary>
    protected override NPath SdkSubDirectory => Path.Combine($"sdk/{Version}");

    public DotNetSdkFromSystem(Version version, NPath path) : base(version, path)
    {}
}
