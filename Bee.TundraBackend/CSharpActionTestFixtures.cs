using System;

namespace Bee.TundraBackend
{
    /// <summary>
    /// Identifies the method to invoke by type full name, method name and assembly path.
    /// </summary>
    class CSharpActionInvocationInformation
    {
        public string typeFullName;
        public string methodName;
        public string assemblyLocation;

        public string[] targets;
        public string[] inputs;
        public string[] targetDirectories;
    }

    public class RunningOutsideCSharpActionException : Exception
    {
        public RunningOutsideCSharpActionException(string message) : base(message)
        {
        }
    }

    public static class CurrentBuildPhase
    {
        /// <summary>
        /// Defaults to false, and only this assembly can set it, so the guard below throws until
        /// then.
        /// </summary>
        public static bool RunningInCSharpAction { get; internal set; }

        /// <summary>
        /// This code is only allowed to be used in CSharpActions (probably because it is too slow to run in build programs)
        /// </summary>
        public static void ThrowIfNotRunningInCSharpAction()
        {
            if (!RunningInCSharpAction)
                throw new RunningOutsideCSharpActionException("This code is only allowed to be used in CSharpActions (probably because it is too slow to run in build programs)");
        }

    }
}
