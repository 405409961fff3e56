/*
 * Exception whose message holds why a build failed or was blocked.
 */
using System;

namespace Unity.IL2CPP.Compile
{
    public class CompileFailedException : Exception
    {
        public CompileFailedException(string failureReason) : base(failureReason)
        {
        }
    }
}
