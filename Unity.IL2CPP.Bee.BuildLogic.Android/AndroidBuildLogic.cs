using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Toolchain.Android;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using Bee.Tools;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.Android
{
    public class AndroidBuildLogic : ClangBasedPlatformBuildLogic
    {
        const string SystemRequirements = "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Android, you must have the following NDK version installed:\n * Android NDK r23b\n\n";
        static readonly Version NdkSupportedVersion = new Version(23, 1);

        bool IsCompilerSizeOptimizationBuggy(NativeProgramConfiguration npc)
        {
            // NDK r21 targeting ARMv7 is the only combination reported here. The cast assumes the
            // toolchain's SDK is always an AndroidNdk.
            return npc.ToolChain.Architecture.IsArmv7 && ((AndroidNdk)npc.ToolChain.Sdk).Version.Major == 21;
        }

        public override Platform Platform => new AndroidPlatform();
        public AndroidBuildLogic(EnvironmentData data) : base(data)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(
                ForMyPlatform,
                $"{MonoSourcesDirectory}/utils/mono-log-android.c"
            );

            reusableNativePrograms.LibIL2CPP.Sources.Add(
                Il2CppDistributionDirectory.Combine("external/xamarin-android").Files("c", "cpp")
            );
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            // ARMv7 builds with NDK r21 do not get the highest optimization level.
            program.CompilerSettingsForClang().Add(ForMyPlatform, c => c.CodeGen != CodeGen.Debug, (config, settings) => settings.WithOptimizationLevel(IsCompilerSizeOptimizationBuggy(config) ? OptimizationLevel.Speed : OptimizationLevel.SpeedMax));
            // In Master builds, link-time optimization is turned on except for the same ARMv7 and
            // NDK r21 combination.
            program.CompilerSettingsForClang().Add(ForMyPlatform, c => c.CodeGen == CodeGen.Master, (config, settings) => settings.WithLinkTimeOptimization(!IsCompilerSizeOptimizationBuggy(config)));

            // Thumb is off for all sources by default. When a Bdwgc directory is set, the block
            // below turns it on only for krait_signal_handler.c.
            program.CompilerSettingsForAndroid().Add(ForMyPlatform, compiler => compiler.WithThumb(false));
            if (EnvironmentData.BdwgcDirectory != null)
            {
                program.CompilerSettingsForAndroid().Add(
                    ForMyPlatform,
                    compiler => compiler.WithThumb(true),
                    $"{BdwgcDirectory}/extra/krait_signal_handler.c"
                );
            }

            program.CompilerSettingsForClang().Add(ForMyPlatform, (config, settings) => settings.WithEmbedBitcode(config.CompilationSettings.TargetBitcode));
            // Exec-stack disabling is applied only when bitcode is not targeted.
            program.DynamicLinkerSettingsForLd().Add(ForMyPlatform, (config, settings) => settings.WithDisableExecStack(!config.CompilationSettings.TargetBitcode));

            //ARMv7 binaries can be larger than 32mb, allow for this future
            //https://developer.android.com/ndk/guides/graphics/design-considerations#plt-size limits PLT to a 32mb
            program.DynamicLinkerSettings().Add(
                c => !c.CompilationSettings.TargetBitcode && c.ToolChain.Platform == Platform && c.ToolChain.Architecture.IsArmv7,
                settings => settings.WithCustomFlags("-Wl,--long-plt"));

            program.CompilerSettingsForAndroid().Add(
                c => c.CompilationSettings.EnableArmPacBti && c.ToolChain.Platform == Platform && c.ToolChain.Architecture.IsArm64, //Only available on Android arm64 (armv8.3)
                compiler => compiler.WithPacBti(true));

            program.CompilerSettingsForAndroid().Add(
                c => c.ToolChain.Platform == Platform && (c.ToolChain.Architecture.IsArm64 || c.ToolChain.Architecture.IsArmv7),
                compiler => compiler.WithLlvmDseBugWorkaroundEnabled(true)
            );

            // The GNU archive format is forced for static libraries on this platform.
            program.StaticLinkerSettings().Add(ForMyPlatform, settings => settings.WithCustomFlags("--format=gnu"));
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            generatedCodeProgram.PerLanguagePchs.Add(
                ForMyPlatform,
                IfLibIL2CPP,
                key: Language.C,
                value: $"{LibIL2CPPDirectory}/pch/pch-c.h");

            generatedCodeProgram.PerLanguagePchs.Add(
                ForMyPlatform,
                IfLibIL2CPP,
                key: Language.Cpp,
                value: $"{LibIL2CPPDirectory}/pch/pch-cpp.hpp");

            // All dynamic symbols are exported from generated code, and calls to sigaction are
            // routed through a wrapped symbol.
            generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(ForMyPlatform, (linker) => linker.WithExportAllDynamicSymbols(true));
            generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(ForMyPlatform, (linker) => linker.WithWrappedSymbol("sigaction"));
            // generated code should _always_ link log
            generatedCodeProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("log"));

            // libatomic is linked only for x86.
            generatedCodeProgram.Libraries.Add(
                ForMyPlatform,
                npc => npc.ToolChain.Architecture.IsX86,
                new SystemLibrary("atomic")
            );
            // Workaround for bug in llvm dlopen for Android X86
            // Error message from calling Dlopen as follows:
            //        dlopen failed: couldn't map non-zero bytes to handle new TLS for xxx/libname.so"
            // R23 B does not fix the problem. The bug is probably in llvm.
            // R23 B is the lowest non-beta release of the NDK having this problem.
            // It exists in beta releases down in to beta 6 (opposed to beta 3).
            // Relating bug: https://bugs.llvm.org/show_bug.cgi?id=50006
            generatedCodeProgram.DynamicLinkerSettingsForLd().Add(
                ForMyPlatform,
                c => c.CompilationSettings.BuildPackageForTesting, //The bug is run time only so we don't need this for other builds.
                (linker) => linker.WithDynamicLibraryLoadPath(".")
            );
        }

        /// <summary>
        /// Without separate symbols requested, the binary is split into three files: a full .dbg
        /// copy, a stripped main binary, and a .sym file that holds only debug information.
        /// </summary>
        public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            // debug symbols requested - do not match default AndroidStudio expectation that all symbols are in a single file
            if (config.SettingsForConversionAndCompilation.AndroidKeepDebugSymbols)
                return base.PostProcessBuiltNativeProgram(builtNativeProgram, conv, config);

            // Any library that is referenced could be used by non-AndroidStudio debuggers so this solution ensures correct debug builds for any target

            var hash = KnuthHash.Create();
            hash.Add(builtNativeProgram.Paths);
            hash.Add(config.Identifier);
            // The hash covers the output paths and the configuration identifier, so each program
            // and configuration gets its own objcopy directory and parallel builds never overwrite
            // each other's intermediate files.
            var tempObjCopyDir = $"{Backend.Current.ArtifactsPath}/objcopy_{hash.GetStringValue(4)}";
            var isDynamicLibrary = builtNativeProgram is DynamicLibrary;
            NPath originalFile = CopyTool.Instance().Setup(tempObjCopyDir + $"/{builtNativeProgram.Path.FileNameWithoutExtension}{(isDynamicLibrary ? ".dbg.so" : ".dbg")}", builtNativeProgram.Path);
            // Debug builds strip only debug sections and keep the symbol table so backtraces stay
            // readable; every other code generation mode strips everything.
            NPath stripedFile = ObjCopy.Setup(config.ToolChain, originalFile, tempObjCopyDir + $"/stripped/{builtNativeProgram.Path.FileName}", config.CodeGen == CodeGen.Debug ? StripOptions.StripDebug : StripOptions.StripAll);
            // The symbol file is made from the unstripped copy with only the debug sections kept,
            // and any section matching ".debug_*" is then removed.
            NPath symbolFile = ObjCopySetupWithRemoveSection(config.ToolChain, originalFile, tempObjCopyDir + $"/{builtNativeProgram.Path.FileNameWithoutExtension}{(isDynamicLibrary ? ".sym.so" : ".sym")}", StripOptions.OnlyKeepDebug, ".debug_*");

            // The binary that ships is the stripped one, given a GNU debug link to the symbol
            // file, so a tool that reads the link can find the matching symbols.
            builtNativeProgram = builtNativeProgram with
            {
                MainBinary = ObjCopySetupWithAddDebugLink(config.ToolChain, stripedFile, tempObjCopyDir + $"/{builtNativeProgram.Path.FileName}", symbolFile),
                Symbols = new DeployablesCollection<IDeployable>()
                {
                    builtNativeProgram.Symbols,
                    //Symbol, .dbg, is deployed so the debugger can attach to main binary with .so
                    new DeployableFile(originalFile),
                    //.sym is deployed so crash reporting can find source file and line numbers
                    new DeployableFile(symbolFile)
               }
            };

            return base.PostProcessBuiltNativeProgram(builtNativeProgram, conv, config);
        }

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            var cacheAndLocator = AndroidNdk.Locator(architecture);

            AndroidNdk mainToolchain = null;
            if (toolChainPath != null)
                mainToolchain = cacheAndLocator.UseSpecific(toolChainPath);

            // Prepend puts an item first, so the final order is the explicitly requested
            // toolchain, then the user default, then installed NDKs from newest to oldest. Null
            // entries are dropped and duplicates removed, and the first buildable entry in this
            // order wins.
            var ndks = cacheAndLocator.SystemInstalledSdks.OrderByDescending(s => s)
                .Prepend(cacheAndLocator.UserDefault).Where(s => s != null)
                .Prepend(mainToolchain).Where(s => s != null).Distinct().ToArray();

            // Selection depends only on CanBuild. NdkSupportedVersion appears only in the log
            // message and never rejects an NDK.
            var buildableNdk = ndks.FirstOrDefault(s => s.CanBuild);

            // An error is raised only when no NDK can build. It lists each NDK that was found but
            // cannot build on this host, so the user can see why each one was skipped.
            if (buildableNdk == null)
            {
                var error = new StringBuilder(SystemRequirements);

                error.AppendLine("Unable to detect any compatible Android NDK installation!");
                
                foreach (var ndk in ndks)
                {
                    if (!ndk.CanBuild)
                    {
                        error.AppendLine($" * Found Android NDK installation at \"{ndk.Path}\" but building is not supported on this host");
                    }
                }

                error.AppendLine();
                error.AppendLine("The correct Android NDK can be installed through Unity Hub.");
                error.AppendLine(); 

                throw new ToolchainNotFoundException(error.ToString());
            }

            Console.WriteLine($"Using Android NDK version {buildableNdk.Version} " +
                              $"(Recommended version: {NdkSupportedVersion})");
            Console.WriteLine($" found at path \"{buildableNdk.Path}\"");
            return new AndroidNdkToolchain(buildableNdk);
        }

        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // NOTE: If you change this you also need to update version check in `AndroidNdk::CanBuild`
            //       because r23b fails to compile when user is using old macOS.
            return new AndroidNdkToolchain(new AndroidNdkR23B(architecture, $"{il2cpp_deps}/{HostPlatform.Pick("android-ndk-linux", "android-ndk-mac", "android-ndk-win")}", AndroidNdkR23B.k_Version));
        }

        /// <summary>
        /// This must produce the same ".dbg" or ".dbg.so" naming as the copy made in
        /// PostProcessBuiltNativeProgram, or the usym step will point at a file that does not
        /// exist.
        /// </summary>
        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
        {
            // Without separate symbols the binary itself holds the debug info.
            // Otherwise point at the unstripped .dbg copy, keeping the .so
            // extension for shared libraries.
            if (builtNativeProgram.Symbols.Deployables.Count == 0)
            {
                return builtNativeProgram.Path;
            }

            var ext = ".dbg";
            if (builtNativeProgram is DynamicLibrary)
                ext = ".dbg.so";
            return builtNativeProgram.Path.ChangeExtension(ext);
        }

        protected override NPath OutputDirectoryForUsym(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            var outputDir = base.OutputDirectoryForUsym(builtNativeProgram, conv, config);
            // Shared libraries get a per-platform-name subdirectory so that outputs for different
            // architectures do not collide.
            if (builtNativeProgram is DynamicLibrary)
                return outputDir.Combine(config.PlatformName);
            return outputDir;
        }

        static NPath ObjCopySetupWithRemoveSection(ToolChain toolchain, NPath inputFile, NPath targetFile, StripOptions options, string sectionName)
        {
            var ndk = (AndroidNdk)toolchain.Sdk;
            // NDK r23 and later use llvm-objcopy from the LLVM tools, while older NDKs use the GNU
            // objcopy.
            var ndkObjCopy = ndk.Version.Major >= 23 ? new NPath($"{ndk.LlvmTools}/llvm-objcopy") : new NPath($"{ndk.GNUTools}/objcopy");
            var dependencies = new List<NPath> { inputFile };

            var arguments = new List<string>
            {
                ObjCopy.FlagForOptions(options), inputFile.InQuotes(SlashMode.Native),
                targetFile.InQuotes(SlashMode.Native),
            };

            // A null section name skips the --remove-section argument.
            if (sectionName != null)
                arguments.Add("--remove-section=" + sectionName);

            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "NdkObjCopy",
                Outputs = { targetFile },
                Inputs = { dependencies },
                Command = ndkObjCopy.InQuotes(SlashMode.Native),
                Arguments = { arguments }
            });

            return targetFile;
        }

        /// <summary>
        /// Both the stripped input and the debug file are listed as inputs, because the debug link
        /// embeds a checksum of the debug file and so must be rebuilt whenever that file changes.
        /// </summary>
        static NPath ObjCopySetupWithAddDebugLink(ToolChain toolchain, NPath inputFile, NPath targetFile, NPath debugFile)
        {
            var ndk = (AndroidNdk)toolchain.Sdk;
            var ndkObjCopy = ndk.Version.Major >= 23 ? new NPath($"{ndk.LlvmTools}/llvm-objcopy") : new NPath($"{ndk.GNUTools}/objcopy");
            var dependencies = new List<NPath> { inputFile, debugFile };

            var arguments = new List<string>
            {
                inputFile.InQuotes(SlashMode.Native), targetFile.InQuotes(SlashMode.Native),
                $"--add-gnu-debuglink={debugFile.InQuotes(SlashMode.Native)}",
            };

            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "NdkObjCopy",
                Outputs = { targetFile },
                Inputs = { dependencies },
                Command = ndkObjCopy.InQuotes(SlashMode.Native),
                Arguments = { arguments }
            });

            return targetFile;
        }
    }
}
