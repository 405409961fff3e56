/*
 * Finds the dotnet host executable and the Net5Wrapper assembly, each time preferring a non-empty
 * environment variable and otherwise deriving a location.
 */
using System;
using NiceIO;
using Bee.Tools;

namespace Bee.Tools
{
public static class DotNetHelper
{
    public static NPath DotNetMuxer()
    {

        var dotnetMuxerEnv = Environment.GetEnvironmentVariable("BEE_DOTNET_MUXER");
        if (!string.IsNullOrEmpty(dotnetMuxerEnv))
        {
            return dotnetMuxerEnv;
        }
        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        // Only null is rejected here, so an empty DOTNET_ROOT still yields a path.
        if (dotnetRoot != null)
        {
            return new NPath(dotnetRoot).Combine("dotnet" + HostPlatform.Exe);
        }
        // Callers receive null when neither variable is set.
        return null;
    }

    public static NPath BeeNet5Wrapper()
    {
        var beeNet5WrapperEnv = Environment.GetEnvironmentVariable("BEE_DOTNET_NET5WRAPPER");
        if (!string.IsNullOrEmpty(beeNet5WrapperEnv))
        {
            return beeNet5WrapperEnv;
        }
        // The fallback looks next to the file this helper's assembly was loaded from.
        var net5Wrapper = new NPath(typeof(DotNetHelper).Assembly.Location).Parent.Combine("Bee.Net5Wrapper.dll");
        if (net5Wrapper.FileExists())
            return net5Wrapper;
        throw new Exception($"Unable to find a the Net5Wrapper in {net5Wrapper}");
    }

}
}
