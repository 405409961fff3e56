/*
 * Base for Xcode toolchains. It creates the clang compiler and four output formats, each bound to
 * this toolchain, and adds a Yasm assembler after the base object file producers. The action name
 * tells simulator arm64 builds and minimum OS versions apart.
 */
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public abstract class XcodeToolchain : ToolChain
    {
        public override CLikeCompiler CppCompiler { get; }
        public override NativeProgramFormat DynamicLibraryFormat { get; }
        public override NativeProgramFormat ExecutableFormat { get; }
        public override NativeProgramFormat StaticLibraryFormat { get; }
        public NativeProgramFormat LoadableBundleLibraryFormat { get; }
        public override bool EnablingExceptionsRequiresRTTI => true;

        protected XcodeToolchain(XcodeSdk sdk, string minOSVersion, StdLib defaultStdlib = StdLib.libcpp) : base(sdk)
        {
            // ActionName is read here before CppCompiler is assigned. The compiler therefore
            // receives a name without the minimum OS suffix.
            CppCompiler = new XcodeClangCompiler(ActionName, Architecture, Platform, sdk, minOSVersion, defaultStdlib);
            DynamicLibraryFormat = new XcodeDynamicLibraryFormat(this);
            ExecutableFormat = new XcodeExecutableFormat(this);
            StaticLibraryFormat = new XcodeStaticLibraryFormat(this);
            LoadableBundleLibraryFormat = new XcodeLoadableBundleFormat(this);
        }

        protected override IEnumerable<ObjectFileProducer> ProvideObjectFileProducers()
        {
            foreach (var producer in base.ProvideObjectFileProducers())
                yield return producer;

            // Yasm comes after every producer from the base class.
            yield return new YasmCompiler(Yasm.HostPlatformExecutable, ActionName, Architecture, Sdk);
        }

        public override string ActionName
        {
            get
            {
                var baseName = base.ActionName;
                // For simulator arm64 builds the base name is replaced with a platform_sim_arch
                // form, so the name differs from a device arm64 build.
                if (Sdk.TargetsSimulator && Architecture.IsArm64)
                    baseName = $"{Platform.DisplayName}_sim_{Architecture.DisplayName}";

                // A non-empty minimum version is appended after an underscore, so a MinOSVersion
                // of 12.0 adds the suffix _12.0.
                if (CppCompiler is XcodeClangCompiler xcodeClangCompiler
                    && !string.IsNullOrEmpty(xcodeClangCompiler.MinOSVersion))
                {
                    baseName += $"_{xcodeClangCompiler.MinOSVersion}";
                }

                return baseName;
            }
        }
    }
}
