using Bee.Core;
using System;
using System.Collections.Generic;
using NiceIO;

namespace Bee.Toolchain.VisualStudio
{
    public class WinmdToHeaderCompiler
    {
        VisualStudioSdk Sdk { get; }
        public WinmdToHeaderCompiler(VisualStudioSdk sdk)
        {
            Sdk = sdk;
        }

        /// <summary>
        /// Registers two chained shell actions, winmdidl turning the .winmd into .idl and midlrt
        /// turning that .idl into a header, and returns the header path so callers can depend on
        /// it.
        /// </summary>
        public NPath SetupInvocation(NPath outputDir, NPath winmdFile)
        {
            // Both outputs are named after the input file, so two .winmd files with the same file
            // name in one output directory would collide.
            var idlFile = outputDir.Combine(winmdFile.ChangeExtension("idl").FileName);
            var headerFile = outputDir.Combine(winmdFile.ChangeExtension("h").FileName);

            // Older SDKs ship no Arm64 build of these tools, so an Arm64 host falls back to the
            // x64 binaries, which it can run under emulation.
            var architecture = Architecture.BestThisMachineCanRun;
            // 10.0.22621.0 SDK still does not have winmdidl.exe / midlrt.exe
            if (Sdk.Win10SdkVersion <= new Version(10, 0, 22621, 0) && Architecture.BestThisMachineCanRun == Architecture.Arm64)
                architecture = Architecture.x64;

            var winmdidlExe = Sdk.ToolPath(architecture, "winmdidl.exe");
            var midlrtExe = Sdk.ToolPath(architecture, "midlrt.exe");

            // The compiler path is listed as an input so a compiler change reruns the step even
            // though the compiler is not invoked.
            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "VisualStudio_winmdidl",
                Outputs = { idlFile },
                Inputs = { winmdFile, winmdidlExe, Sdk.CppCompilerPath },
                Command = winmdidlExe.InQuotesResolved(),
                Arguments = { GetWinmdIdlArgs(outputDir, winmdFile) },
                EnvironmentVariables = { Sdk.EnvironmentVariables },
            });

            // Consumes the .idl produced above, which orders this action after winmdidl in the
            // build graph.
            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "VisualStudio_midlrt",
                Outputs = { headerFile },
                Inputs = { idlFile, midlrtExe, Sdk.CppCompilerPath },
                Command = midlrtExe.InQuotesResolved(),
                Arguments = { GetMidlRtArgs(headerFile, idlFile) },
                // Yes, the Windows metadata header generation writes the absolute path in its .d files.
                // Users on the same machine will just end up doing unnecessary work when running a buildprogram,
                // which is acceptable for now.
                // Users on other machines must verify that the include path is not the same as their Windows SDK,
                // for the hashes to not match
                AllowedOutputSubstrings = { ".*" },
                EnvironmentVariables = { Sdk.EnvironmentVariables },
            });

            return headerFile;
        }

        IEnumerable<string> GetWinmdIdlArgs(NPath outputDir, NPath winmdFile)
        {
            yield return "/nologo";
            // Paths are resolved and made absolute because the tool may run from a different
            // working directory than the build.
            yield return "/outdir:" + outputDir.ResolveWithFileSystem().MakeAbsolute().InQuotesResolved();
            yield return "/utf8";
            // The tool takes the directory that holds the Windows metadata, not the metadata file
            // itself, hence the Parent.
            yield return "/metadata_dir:" + Sdk.WinRTWindowsMetadataPath.Parent.InQuotesResolved();
            yield return winmdFile.ResolveWithFileSystem().MakeAbsolute().InQuotesResolved();
        }

        IEnumerable<string> GetMidlRtArgs(NPath outputFile, NPath idlFile)
        {
            yield return "/nologo";
            yield return "/W3";
            yield return "/ns_prefix";
            yield return "/winrt";
            yield return "/nomd";
            yield return "/Oicf";
            // Each include and define goes out as a separate switch and value pair, in the order
            // the SDK lists them.
            foreach (var include in Sdk.IncludePaths)
            {
                yield return "/I";
                yield return include.InQuotesResolved();
            }
            foreach (var define in Sdk.Defines)
            {
                yield return "/D";
                yield return define;
            }
            yield return "/metadata_dir";
            yield return Sdk.WinRTWindowsMetadataPath.Parent.InQuotesResolved();
            yield return "/h";
            // The header path and its directory are both passed, so the header lands next to the
            // .idl output rather than in the tool's working directory.
            yield return outputFile.MakeAbsolute().ToString();
            yield return "/out";
            yield return outputFile.Parent.MakeAbsolute().ToString();
            // server and client must be none, as we don't use MIDL_SERVER_ info,
            // so we can avoid including rpcndr.h, which currently (sdk 10.0.17763.0) has a bug
            // where it uses unsigned char without including the appropriate definition
            yield return "/server";
            // Each switch value is its own argument, so the switch and "none" must stay adjacent
            // and in this order.
            yield return "none";
            yield return "/client";
            yield return "none";
            // Must be last, otherwise subsequent args might be ignored
            yield return idlFile.ResolveWithFileSystem().MakeAbsolute().ToString();
        }
    }
}
