/*
 * Builds C/C++ with MSVC. The constructor takes the toolset version from the SDK and stores the
 * runtime library and minimum OS version. SetupOutputPCH registers the backend actions that build
 * a precompiled header together with its object file.
 */
using System;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using System.Linq;
using System.Text;
using Bee.DependencyGraph;
using Bee.Toolchain.VisualStudio.MsvcVersions;

namespace Bee.Toolchain.VisualStudio
{
    public class MsvcCompiler : CLikeCompiler
    {
        public override string ObjectExtension { get; } = "obj";

        protected override Encoding ResponseFileEncoding
        {
            get => Encoding.UTF8;
        }

        public Version ToolsetVersion { get; }

        public CompilerRuntimeLibrary CompilerRuntimeLibrary { get; }

        public TargetWindowsVersion MinOSVersion { get; }

        public MsvcCompiler(string actionNameSuffix, Architecture targetArchitecture, Platform targetPlatform, VisualStudioSdk sdk,
            in TargetWindowsVersion minOSVersion, CompilerRuntimeLibrary compilerRuntimeLibrary, CLikeCompilerSettings defaultSettings = null)
            :base(actionNameSuffix, targetArchitecture, targetPlatform, sdk, defaultSettings)
        {
            DefaultSettings = defaultSettings;
            ToolsetVersion = sdk.MsvcToolsetVersion;
            CompilerRuntimeLibrary = compilerRuntimeLibrary;
            MinOSVersion = minOSVersion;
        }

        protected override NPath SetupOutputPCH(NPath outputPch, NPath inputPch,
            CLikeCompilerSettings settings, CLikeCompiler compiler)
        {
            // The header is compiled through a generated one-line .cpp that includes it; e.g.
            // out/foo.pch gives out/foo.cpp and out/foo.obj.
            var pchCpp = outputPch.ChangeExtension("cpp");
            Backend.Current.AddWriteTextAction(pchCpp, $"#include \"{inputPch}\"", inputFiles: inputPch);

            var objPch = outputPch.ChangeExtension(ObjectExtension);
            // One action outputs both the .pch and the .obj. Its inputs are the generated .cpp,
            // the SDK inputs that are not null, and the extra compiler inputs.
            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = $"{ActionName}Pch",
                Outputs = { outputPch, objPch },
                Inputs = { inputPch, pchCpp, Sdk.TundraInputs.Where(p => p != null), ExtraCompilerInputs },
                Command = CppCompilerCommand,
                Arguments = { settings.CommandLineInfluencingCompilationFor(compiler, objPch, pchCpp, outputPch, inputPch) },
                ResponseFile = { Enabled = SupportsResponseFile, Encoding = ResponseFileEncoding },
                EnvironmentVariables = { EnvironmentVariables },
                EnvironmentVariablesWhichDontAffectOutputs = { EnvironmentVariablesWhichDontAffectOutputs }
            });

            // Header scanning of the input header is registered against the output .pch, using the
            // include directories resolved for this SDK.
            Backend.Current.ScanCppFileForHeaders(outputPch, inputPch, settings.IncludeDirectories(compiler.Sdk).ResolveWithFileSystem());

            // The caller gets the object file as the result, not the .pch.
            return objPch;
        }
        /// <summary>
        /// Casting Sdk throws if it is not a VisualStudioSdk.
        /// </summary>
        protected override string[] SharedResources => new[] {((VisualStudioSdk)Sdk).MsPdbSrvResourceName, MsvcInstallation.VCTip.Instance.Name};
    }
}
