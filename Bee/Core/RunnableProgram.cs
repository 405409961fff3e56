/*
 * Abstract description of something that can be run: its invocation string, related paths, and
 * environment variables, which default to a fresh empty dictionary per instance.
 */
using System.Collections.Generic;
using NiceIO;

namespace Bee.Core
{
    public abstract class RunnableProgram
    {
        public abstract string InvocationString { get; }
        public abstract NPath[] Paths { get; }

        public virtual Dictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
    }
}
