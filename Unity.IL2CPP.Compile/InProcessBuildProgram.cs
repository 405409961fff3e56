/*
 * Adapts a delegate to Bee's RunnableProgram interface so the build program runs synchronously in
 * this process. StartImpl calls the delegate to completion, then returns an already-exited program
 * holding the exit code and any exception text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bee.BeeDriver;

namespace Unity.IL2CPP.Compile
{
    public class InProcessBuildProgram : RunnableProgram
    {
        StdOutMode StdOutMode { get; }
        public Action<string[], string> BuildProgram { get; }

        public InProcessBuildProgram(StdOutMode stdOutMode, Action<string[], string> buildProgram)
        {
            StdOutMode = stdOutMode;
            BuildProgram = buildProgram;
        }

        protected override RunningProgram StartImpl(string workingDirectory, string[] arguments, Dictionary<string, string> envVars)
        {
            var output = new StringWriter();
            var exitCode = 0;
            try
            {
                // Strips all leading and trailing double quotes from each argument, e.g. "\"a b\""
                // becomes "a b".
                var actualArguments = arguments.Select(a => a.Trim('"')).ToArray();
                BuildProgram(actualArguments, workingDirectory);
            }
            catch (Exception ex)
            {
                output.WriteLine(ex.ToString());
                exitCode = 1;
            }

            return new FinishedProgram(new RunningProgram.Result()
            {
                Output = output.ToString(),
                ExitCode = exitCode
            }, StdOutMode);
        }

        /// <summary>
        /// Represents a program that has already ended: waiting returns the stored result
        /// immediately, and HasExited always reports true.
        /// </summary>
        class FinishedProgram : RunningProgram
        {
            readonly Result _result;
            public FinishedProgram(Result result, StdOutMode stdOutMode) : base(stdOutMode)
            {
                _result = result;
            }

            public override Task<Result> WaitForExitAsync(CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_result);
            }

            public override bool HasExited(out Result result)
            {
                result = _result;
                return true;
            }
        }
    }
}
