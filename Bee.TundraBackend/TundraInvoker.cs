/*
 * Runs the Tundra backend executable as a child process on a dag file, with optional targets, and
 * records the run as a telemetry activity tagged with its exit code. Invoke builds the command
 * line and environment, injects the telemetry context into the child's environment, and runs the
 * process. It then classifies the exit code: 0 is success, 4 asks for a frontend rerun, and any
 * other value is tagged as an error. TundraBinaryPath supplies the executable location from the
 * TUNDRA_EXECUTABLE environment variable, which must be set and name an existing file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NiceIO;
using Bee.Tools;
using Bee.Telemetry;
using Tool = Bee.Tools.Shell;
using System.Diagnostics;

namespace Bee.TundraBackend
{
    public static class TundraInvoker
    {
        /// <summary>
        /// Invoke treats only Success and RerunFrontend specially; every other value, including 1
        /// and 2, is tagged as an error.
        /// </summary>
        public const int ExitCode_Success = 0;
        public const int ExitCode_UserInterrupted = 1;
        public const int ExitCode_InternalError = 2;
        public const int ExitCode_Failure = 3;
        public const int ExitCode_RerunFrontend = 4;

        public static ExecuteResult Invoke(NPath tundraPath, NPath dagFile, NPath dagFileJson, NPath workingDirectory, Shell.StdMode stdMode, bool forceDisableColors, NPath binLogPath = null, IEnumerable<string> requestedTargets = null)
        {
            var arguments = new List<string>
            {
                $"--dagfile={CommandQuoting.QuoteForProcessStart(dagFile)}"
            };

            if (dagFileJson != null)
                arguments.Add($"--dagfilejson={CommandQuoting.QuoteForProcessStart(dagFileJson)}");

            if (binLogPath != null)
                arguments.Add($"--binlog={binLogPath.InQuotes(SlashMode.Native)}");

            if (HostPlatform.IsWindows)
                arguments.Add("-U");

            // Targets are appended after the flags exactly as given; null or an empty sequence
            // passes no targets.
            if (requestedTargets != null)
                arguments.AddRange(requestedTargets);

            var args = new Tool.ExecuteArgs
            {
                WorkingDirectory = workingDirectory.ToString(SlashMode.Native),
                Executable = tundraPath.ToString(SlashMode.Native),
                Arguments = arguments.SeparateWithSpace(),
                StdMode = stdMode
            };

            if (Debugger.IsAttached)
                args.EnvVars["GIVE_DEBUGGER_CHANCE_TO_ATTACH"] = "1";
          

            if (forceDisableColors)
                args.EnvVars["DOWNSTREAM_STDOUT_CONSUMER_SUPPORTS_COLOR"] = "0";

            args.EnvVars["CHROMETRACE_TIMEOFFSET"] = "unixepoch";
            using (var activity = TelemetryClient.StartActivity("Executing Tundra Backend", ActivityKind.Client))
            {
                // Because this runs inside the activity scope, the context written into the
                // child's environment belongs to this activity.
                ContextInjector.Inject(args.EnvVars);

                var result = Tool.Execute(args, -1);

                activity.AddTag("exitcode",result.ExitCode);
                    
                // This only adds tags: the result is returned unchanged for any exit code, so
                // callers decide what to do, for example rerunning the frontend on 4.
                switch (result.ExitCode)
                {
                    case ExitCode_Success:
                    {
                        break;
                    }
                    case ExitCode_RerunFrontend:
                    {
                        activity.AddTag("message", "Backend requested a rerun of the frontend");
                        break;
                    }
                    default:
                    {
                        activity.AddTag("error", true);
                        activity.AddTag("event", "error");
                        activity.AddTag("message", "exit code was non-zero");
                        activity.AddTag("error.kind", "OSError");
                        break;
                    }
                }

                return result;
            }
        }
        public static NPath TundraBinaryPath
        {
            get
            {
                var override_ = Environment.GetEnvironmentVariable("TUNDRA_EXECUTABLE");

                // An unset variable and an empty one both throw here, while a path to a missing
                // file throws a plain Exception below.
                if (string.IsNullOrEmpty(override_))
                    throw new InvalidOperationException("TUNDRA_EXECUTABLE is not set in environment");

                if (!File.Exists(override_))
                    throw new Exception($"TUNDRA_EXECUTABLE does not denote an existing file: {override_}");

                return override_;
            }
        }
    }
}
