/// <summary>
/// Forwards the Windows check to the HostPlatform IsWindows flag.
/// </summary>
public class OperatingSystem
{
    public static bool IsWindows()
    {
        return Bee.Tools.HostPlatform.IsWindows;
    }
}
