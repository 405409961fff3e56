/*
 * Sets up an IL2CPP build graph. It registers shell actions that run UnityLinker and the IL2CPP
 * converter, and it defines native programs that compile the libil2cpp runtime together with its
 * Boehm GC, zlib, xxHash and Mono debugger libraries, plus one program per set of generated C++.
 * The constructor creates the shared runtime programs once, adds the defines and settings they all
 * share, and then lets every PlatformBuildLogic adjust them. Callers use SetupLink and
 * SetupConversion to add actions and NativeProgramsForConversionResults to wrap generated code.
 * ConfigureAppPackage or DeployMetadataFor then place the metadata next to the result. Most
 * settings take a CompilationRequestConfiguration, so one instance serves many configurations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Bee.Core;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Tools;
using Unity.Api.Attributes;
using Unity.IL2CPP.Api;
using Unity.Linker.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public sealed class BuildLogic
    {
        /// <summary>
        /// Static cache of each configuration's platform distribution directory, shared by every
        /// BuildLogic instance. A null result is stored too, so a configuration with no platform
        /// directory asks the platform logics only once.
        /// </summary>
        private static readonly Dictionary<CompilationRequestConfiguration, NPath> PlatformDistributionDirectories =
            new Dictionary<CompilationRequestConfiguration, NPath>();

        private NPath Il2CppDistributionDirectory => (NPath)EnvironmentData.Il2CppDistributionDirectory;

        private EnvironmentData EnvironmentData { get; }

        private PlatformBuildLogic[] PlatformBuildLogics { get; }

        private ReusableNativePrograms ReusableNativePrograms { get; }

        private NPath DirectoryHoldingUnityLinker => (NPath)EnvironmentData.DirectoryHoldingUnityLinker;

        private NPath DirectoryHoldingIL2CPP => (NPath)EnvironmentData.DirectoryHoldingIL2CPP;

        /// <summary>
        /// The libil2cpp source root, built from the distribution directory and a relative name
        /// taken from EnvironmentData.
        /// </summary>
        private NPath LibIL2CPPDirectory => (NPath)$"{Il2CppDistributionDirectory}/{EnvironmentData.LibIL2CPPDirectory}";

        private NPath BdwgcDirectory => (NPath)$"{Il2CppDistributionDirectory}/{EnvironmentData.BdwgcDirectory}";

        private bool IfPlatformHasDistributionDirectory(
            CompilationRequestConfiguration config) =>
            PlatformDistributionDirectoryFor(config) != null;

        /// <summary>
        /// True when EnvironmentData has a deps directory. The baselib platform include path then
        /// comes from the IL2CPP distribution instead of a platform distribution.
        /// </summary>
        private bool IfInIl2CppRepo => EnvironmentData.Il2CppDepsDirectory != null;

        /// <summary>
        /// Used for both libil2cpp's public defines and the generated-code defines, so
        /// BASELIB_USE_DYNAMICLIBRARY is set the same way on both sides for the three Windows
        /// platform types.
        /// </summary>
        public static bool ShouldBuildBaselibAsADynamicLibrary(Platform platform) =>
            platform is WindowsPlatform or UniversalWindowsPlatform or WindowsGamesPlatform;

        public BuildLogic(EnvironmentData environmentData, PlatformBuildLogic[] platformBuildLogics)
        {
            EnvironmentData = environmentData;
            PlatformBuildLogics = platformBuildLogics;
            // Created first because the EgLib and runtime debugger programs in the initializer
            // below come from it.
            var monoLogic = new MonoBuildLogic(Il2CppDistributionDirectory);

            // Order matters in this constructor. BoehmGC, ZLib, XXHash and EgLib must exist before
            // the debugger and LibIL2CPP programs wrap them as libraries. Common settings and
            // platform hooks run only after every program is assigned.
            ReusableNativePrograms = new()
            {
                BoehmGC = CreateBoehmNativeProgram(),
                ZLib = new("zlib") {
                    Sources = { Il2CppDistributionDirectory.Combine("external/zlib")},
                    NonLumpableFiles = { Il2CppDistributionDirectory.Combine("external/zlib")},
                },
                XXHash = new("xxhash") {
                    Sources = { Il2CppDistributionDirectory.Combine("external/xxHash")},
                    PublicIncludeDirectories = { Il2CppDistributionDirectory.Combine("external/xxHash")},
                },
                MonoEgLibRuntimeDebugger = monoLogic.CreateEgLibProgram()
            };

            // Fallback GC library, preferring a shared build. It is used whenever no platform
            // logic supplies its own Boehm library for a configuration.
            ILibrary boehmGcNativeProgramLibrary = new NativeProgramAsLibrary(ReusableNativePrograms.BoehmGC)
                { BuildMode = NativeProgramLibraryBuildMode.PreferShared };

            ReusableNativePrograms.MonoRuntimeDebugger = monoLogic.CreateRuntimeDebuggerProgram(config =>
            {
                // The choice is made per configuration. If one platform logic returns a library it
                // replaces the shared Boehm program. SingleOrDefault throws if more than one
                // platform logic returns a non-null library.
                ILibrary library = PlatformBuildLogics
                    .Select(pbl => pbl.BoehmGCLibraryFor(config))
                    .SingleOrDefault(l => l != null);
                return library ?? boehmGcNativeProgramLibrary;
            }, new NativeProgramAsLibrary(ReusableNativePrograms.MonoEgLibRuntimeDebugger)
                { BuildMode = NativeProgramLibraryBuildMode.PreferShared });
            // libil2cpp gets the same per-configuration Boehm choice as the debugger, and it links
            // xxHash, zlib and the runtime debugger as shared-preferred libraries.
            ReusableNativePrograms.LibIL2CPP = CreateBigIl2CppNativeProgram(config =>
                {
                    ILibrary librariy = PlatformBuildLogics.Select(pbl => pbl.BoehmGCLibraryFor(config))
                        .SingleOrDefault(l => l != null);

                    return librariy ?? boehmGcNativeProgramLibrary;
                },
                new NativeProgramAsLibrary(ReusableNativePrograms.XXHash)
                    { BuildMode = NativeProgramLibraryBuildMode.PreferShared },
                new NativeProgramAsLibrary(ReusableNativePrograms.ZLib)
                    { BuildMode = NativeProgramLibraryBuildMode.PreferShared },
                new NativeProgramAsLibrary(ReusableNativePrograms.MonoRuntimeDebugger)
                    { BuildMode = NativeProgramLibraryBuildMode.PreferShared });

            // Defines shared by the GC and the runtime are public, so programs that link either of
            // them see the same write-barrier and incremental-GC settings.
            foreach (NativeProgram program in new[] { ReusableNativePrograms.BoehmGC, ReusableNativePrograms.LibIL2CPP })
            {
                // Write-barrier validation turns on both the strict-barrier and the validation
                // define.
                program.PublicDefines.Add(
                    compilationRequest => ((CompilationRequestConfiguration) compilationRequest)
                        .SettingsForConversionAndCompilation.WriteBarrierValidation,
                    "IL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1", "IL2CPP_ENABLE_WRITE_BARRIER_VALIDATION=1");
                // Barriers are needed for incremental GC and for validation. For example, an
                // IncrementalGCTimeSlice of 3 with validation off still adds
                // IL2CPP_ENABLE_WRITE_BARRIERS=1.
                program.PublicDefines.Add(npc =>
                        ((CompilationRequestConfiguration) npc).CompilationSettings.IncrementalGCTimeSlice != 0 ||
                        ((CompilationRequestConfiguration) npc).SettingsForConversionAndCompilation
                        .WriteBarrierValidation
                    , "IL2CPP_ENABLE_WRITE_BARRIERS=1");
                // The define carries the time slice value itself. A slice of 3 gives
                // IL2CPP_INCREMENTAL_TIME_SLICE=3, and a slice of 0 adds nothing.
                program.PublicDefines.Add(
                    config => config.CompilationSettings.IncrementalGCTimeSlice != 0,
                    compilationRequest =>
                        new[]
                        {
                            $"IL2CPP_INCREMENTAL_TIME_SLICE={compilationRequest.CompilationSettings.IncrementalGCTimeSlice}"
                        }
                );
                program.IncludeDirectories.Add($"{BdwgcDirectory}/include");
            }

            // Applied after the defines above and before the platform hooks, so platforms can
            // build on the common compiler and linker settings.
            foreach (var program in ReusableNativePrograms.All)
                ApplySettingsValidForAllPrograms(program);

            // Platform hooks run last and see the fully configured shared programs. SetupBaseLib
            // is optional and is skipped when a platform leaves it null.
            foreach (PlatformBuildLogic platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ConfigureReusableNativePrograms(ReusableNativePrograms);
                platformBuildLogic.SetupBaseLib?.Invoke(ReusableNativePrograms.LibIL2CPP);
            }
        }

        /// <summary>
        /// Looks the configuration up in the static cache. On a miss it asks every platform logic
        /// and stores the single non-null answer, or null. SingleOrDefault throws when two
        /// platforms both claim a directory.
        /// </summary>
        private NPath PlatformDistributionDirectoryFor(CompilationRequestConfiguration config)
        {
            if (PlatformDistributionDirectories.TryGetValue(config, out var dir))
            {
                return dir;
            }

            return PlatformDistributionDirectories[config] = PlatformBuildLogics
                .Select(pbl => pbl.PlatformDistributionDirectoryFor(config))
                .SingleOrDefault(l => l != null);
        }

        /// <summary>
        /// Falls back to the IL2CPP distribution when no platform distribution exists for the
        /// configuration.
        /// </summary>
        private NPath PlatformOrIl2CppDistributionDirectory(CompilationRequestConfiguration config)
        {
            return PlatformDistributionDirectoryFor(config) ?? (NPath) EnvironmentData.Il2CppDistributionDirectory;
        }

        /// <summary>
        /// Adds settings that every native program here shares. The optimization level comes from
        /// the build configuration, custom compiler flags are joined with spaces and applied only
        /// when any are given, and dynamic linker flags come from LinkerSettings. Each platform's
        /// own hook and warning policies follow.
        /// </summary>
        private void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            program.CompilerSettings().Add(config =>
                compiler => compiler.WithOptimizationLevel(ConvertSettingsToOptimizationLevel(config.CompilationSettings)));
            program.CompilerSettings().Add(config =>
                compiler => config.CompilationSettings.CompilerFlags.Any()
                    ? compiler.WithCustomFlags(config.CompilationSettings.CompilerFlags.AggregateWithSpace())
                    : compiler);

            program.DynamicLinkerSettings().Add(config =>
                linker => linker.WithCustomFlags(LinkerSettings(config)));

            foreach (PlatformBuildLogic platformBuildLogic in PlatformBuildLogics)
            {
                // The platform hook runs before the warning-policy entry for the same platform,
                // and platforms are processed in array order.
                platformBuildLogic.ApplySettingsValidForAllPrograms(program);

                // Must go late in the chain to overrule the defaults in ApplySettings...
                program.CompilerSettings().Add(platformBuildLogic.ForMyPlatform,
                    (config, compiler) =>
                        compiler.WithWarningPolicies(platformBuildLogic.WarningPoliciesFor(config)));
            }
        }

        /// <summary>
        /// Defines the bdwgc program from the two extra/ C files, which are kept out of lumped
        /// compilation. The GC_VERSION and feature defines are private to it, while GC_NOT_DLL and
        /// the include directory are public to consumers.
        /// </summary>
        private NativeProgram CreateBoehmNativeProgram()
        {
            NativeProgram boehm = new NativeProgram("bdwgc");
            // Exceptions are enabled only when libil2cpp is built from source, not when an
            // external libil2cpp is used. RTTI is added only if the toolchain needs it for
            // exceptions.
            boehm.Exceptions.Add(IfLibIL2CPP);
            boehm.RTTI.Add(npc =>
                IfLibIL2CPP(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);
            boehm.Sources.Add(BdwgcDirectory.Combine("extra/gc.c"));
            boehm.Sources.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));
            boehm.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/gc.c"));
            boehm.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));
            boehm.IncludeDirectories.Add($"{BdwgcDirectory}/libatomic_ops/src");
            boehm.PublicIncludeDirectories.Add($"{BdwgcDirectory}/include");
            boehm.Defines.Add("HAVE_BOEHM_GC");
            boehm.Defines.Add("DEFAULT_GC_NAME=\"BDWGC\"");
            boehm.Defines.Add("ALL_INTERIOR_POINTERS=1");
            boehm.Defines.Add("GC_GCJ_SUPPORT=1");
            boehm.Defines.Add("JAVA_FINALIZATION=1");
            boehm.Defines.Add("NO_EXECUTE_PERMISSION=1");
            boehm.Defines.Add("GC_NO_THREADS_DISCOVERY=1");
            boehm.Defines.Add("IGNORE_DYNAMIC_LOADING=1");
            boehm.Defines.Add("GC_DONT_REGISTER_MAIN_STATIC_DATA=1");
            boehm.Defines.Add("GC_VERSION_MAJOR=7");
            boehm.Defines.Add("GC_VERSION_MINOR=7");
            boehm.Defines.Add("GC_VERSION_MICRO=0");
            boehm.Defines.Add("GC_THREADS=1");
            boehm.Defines.Add("USE_MMAP=1");
            boehm.Defines.Add("USE_MUNMAP=1");
            boehm.Defines.Add(IfDevelopmentMode, "IL2CPP_DEVELOPMENT=1");
            boehm.PublicDefines.Add("GC_NOT_DLL");

            // Warnings become errors only when the compilation settings ask for it.
            boehm.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors());
            return boehm;
        }

        /// <summary>
        /// Does something only when a profiler report is requested. A missing output path, or one
        /// without the traceevents extension, is replaced by a generated file in the artifacts
        /// directory. The settings object is changed in place.
        /// </summary>
        private static void SetupProfilerOutputFileForInnerIl2CppInvocation(Il2CppCommandLineArguments il2cppArgs)
        {
            if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerReport)
            {
                if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile == null ||
                    !il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile.ToNPath().HasExtension(
                        "traceevents"))
                {
                    il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile =
                        ProfilerOutputFileFor(il2cppArgs.ConversionRequest.Generatedcppdir, "il2cpp_conv");
                }
            }
        }

        /// <summary>
        /// Registers one IL2CPP_CodeGen shell action that converts assemblies to C++ without
        /// compiling them, and returns the conversion result for the same request and settings. The
        /// passed-in request and settings are changed when their folders or profiler output are
        /// defaulted.
        /// </summary>
        public ConversionResult SetupConversion(ConversionRequest conversionRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation, string[] additionalArgs = null)
        {
            // An empty data folder defaults to a subfolder of the generated C++ directory. For
            // example, Generatedcppdir "out/cpp" gives "out/cpp/Data", and SymbolsFolder below
            // becomes "out/cpp/Symbols".
            if (string.IsNullOrEmpty(settingsForConversionAndCompilation.DataFolder))
            {
                settingsForConversionAndCompilation.DataFolder = $"{conversionRequest.Generatedcppdir}/Data";
            }

            if (string.IsNullOrEmpty(conversionRequest.SymbolsFolder))
            {
                conversionRequest.SymbolsFolder = $"{conversionRequest.Generatedcppdir}/Symbols";
            }

            var il2cppArgs = new Il2CppCommandLineArguments()
            {
                ConversionRequest = conversionRequest,
                CompileCpp = false,
                ConvertToCpp = true,
                SettingsForConversionAndCompilation = settingsForConversionAndCompilation
            };
            // Must run before shellCommandArgs is built. That object's ProfilerOutput reads the
            // same settings object this call may rewrite.
            SetupProfilerOutputFileForInnerIl2CppInvocation(il2cppArgs);


            // Caller-supplied extra arguments come after the generated ones and any
            // IL2CPP_ADDITIONAL_ARGS value.
            var argsToRun = ToCommandLine(il2cppArgs).Concat(additionalArgs ?? Array.Empty<string>());
            // A null compilation request is passed because this action only converts. Inputs
            // therefore come from the conversion request and settings, plus the IL2CPP tool's own
            // files.
            var inputFiles = InputFilesFrom(il2cppArgs.ConversionRequest,
                il2cppArgs.SettingsForConversionAndCompilation, null);
            var (outputFiles, outputDirectories) =
                ObjectsAsAPI.ExtractTargetsFromAttributesIn(il2cppArgs.ConversionRequest,
                    il2cppArgs.SettingsForConversionAndCompilation);

            var shellCommandArgs = new ShellCommandArgs
            {
                Name = "IL2CPP_CodeGen",
                DisplayName = "Converting Assemblies with IL2CPP",
                Command = EnvironmentData.Il2CppInvocationString,
                ResponseFile = true,
                ProfilerOutput = settingsForConversionAndCompilation.ProfilerReport
                    ? settingsForConversionAndCompilation.ProfilerOutputFile
                    : null
            };
            shellCommandArgs.Outputs.Add(outputFiles);
            shellCommandArgs.OutputDirectories.Add(outputDirectories);
            shellCommandArgs.Inputs.Add(inputFiles);
            shellCommandArgs.Arguments.Add(argsToRun);
            Backend.Current.AddShellCommandAction(shellCommandArgs);

            return ConversionResult.ConversionResultReadFromDisk(conversionRequest, settingsForConversionAndCompilation);
        }

        /// <summary>
        /// Builds an absolute path such as &lt;artifacts&gt;/il2cpp_conv_&lt;hash&gt;.traceevents.
        /// The hash comes from the directory string, so the same directory always maps to the same
        /// file name.
        /// </summary>
        private static string ProfilerOutputFileFor(string directory, string prefix)
        {
            var hash = new KnuthHash();
            hash.Add(directory);
            return new NPath($"{Backend.Current.ArtifactsPath}/{prefix}_{hash.GetStringValue(4)}.traceevents")
                .MakeAbsolute().ToString();
        }

        /// <summary>
        /// Returns the argument list for a compile-only IL2CPP run, the reverse flags of
        /// SetupConversion. It includes any IL2CPP_ADDITIONAL_ARGS value.
        /// </summary>
        public string[] IL2CPPCompileCppCommandLineFor(CompilationRequest compilationRequest,
            SettingsForConversionAndCompilation sharedSettings)
        {
            return ToCommandLine(new Il2CppCommandLineArguments()
            {
                ConvertToCpp = false,
                CompileCpp = true,
                CompilationRequest = compilationRequest,
                SettingsForConversionAndCompilation = sharedSettings,
            }).ToArray();
        }

        /// <summary>
        /// Argument order is the options generated from the link request, then the
        /// UNITYLINKER_ADDITIONAL_ARGS value as a single argument if it is not blank, then the
        /// caller's extra arguments.
        /// </summary>
        private IEnumerable<string> LinkerArgsFor(LinkRequest linker, string[] additionalArgsCmdLine = null)
        {
            var debugArgs = Environment.GetEnvironmentVariable("UNITYLINKER_ADDITIONAL_ARGS");

            var regularArgs = OptionObjectsGraph.ToCommandLine(linker);
            if (!string.IsNullOrWhiteSpace(debugArgs))
            {
                regularArgs = regularArgs.Append(debugArgs);
            }

            return regularArgs.Concat(additionalArgsCmdLine ?? Array.Empty<string>());
        }

        /// <summary>
        /// Takes input files from the request's attributes and passes them to
        /// SetupLinkWithExplicitInputFiles.
        /// </summary>
        public FilesBundle SetupLink(LinkRequest linkRequest,
            string[] additionalArgs = null)
        {
            return SetupLinkWithExplicitInputFiles(linkRequest, ObjectsAsAPI.ExtractInputFilesFromAttributesIn(linkRequest).ToArray(), additionalArgs);
        }

        /// <summary>
        /// Registers a UnityLinker shell action and returns a bundle of the .dll, .exe, .winmd and
        /// .pdb files under the request's Out path.
        /// </summary>
        public FilesBundle SetupLinkWithExplicitInputFiles(LinkRequest linkRequest, NPath[] inputFiles,
            string[] additionalArgs = null)
        {
            var args = LinkerArgsFor(linkRequest, additionalArgs);

            // Every file in the UnityLinker directory is an input, so a change to the linker
            // itself makes the action rerun.
            var inputs = inputFiles.Concat(DirectoryHoldingUnityLinker.Files());

            if (linkRequest.ProfilerReport)
            {
                // Same profiler defaulting as for conversion, with a "unitylinker" prefix and the
                // hash taken from the link output path. The request object is changed in place.
                if (linkRequest.ProfilerOutputFile == null ||
                    !linkRequest.ProfilerOutputFile.ToNPath().HasExtension("traceevents"))
                {
                    linkRequest.ProfilerOutputFile = ProfilerOutputFileFor(linkRequest.Out, "unitylinker");
                }
            }
            
            var (outputs, outputDirectories) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(linkRequest);

            var shellCommandArgs = new ShellCommandArgs
            {
                Name = "UnityLinker",
                DisplayName = "Code-stripping Assemblies with UnityLinker",
                Command = EnvironmentData.LinkerInvocationString,
                ResponseFile = true,
                ProfilerOutput = linkRequest.ProfilerReport ? linkRequest.ProfilerOutputFile : null
            };
            shellCommandArgs.Outputs.Add(outputs);
            shellCommandArgs.OutputDirectories.Add(outputDirectories);
            shellCommandArgs.Inputs.Add(inputs);
            shellCommandArgs.Arguments.Add(args);
            Backend.Current.AddShellCommandAction(shellCommandArgs);
            return FilesBundle.ReadFromDisk((NPath) linkRequest.Out, "dll", "exe", "winmd", "pdb");
        }
        
        /// <summary>
        /// Yields the IL2CPP tool's own files first, then the inputs named by request attributes.
        /// Response files (.rsp) are left out of the dependency list.
        /// </summary>
        private IEnumerable<NPath> InputFilesFrom(ConversionRequest conversionRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation,
            CompilationRequest compilationRequest)
        {
            foreach (NPath f in DirectoryHoldingIL2CPP.Files())
            {
                yield return f;
            }

            foreach (NPath f in ObjectsAsAPI
                         .ExtractInputFilesFromAttributesIn(conversionRequest, settingsForConversionAndCompilation,
                             compilationRequest)
                         .Where(f => !f.HasExtension(".rsp")))
            {
                yield return f;
            }
        }

        /// <summary>
        /// The IL2CPP_ADDITIONAL_ARGS value is appended as one argument string, not split into
        /// separate arguments. A null, empty or whitespace value adds nothing.
        /// </summary>
        private IEnumerable<string> ToCommandLine(Il2CppCommandLineArguments commandLineArguments)
        {
            var debugArgs = Environment.GetEnvironmentVariable("IL2CPP_ADDITIONAL_ARGS");

            string[] regularArgs = OptionObjectsGraph.ToCommandLine(commandLineArguments).ToArray();
            if (string.IsNullOrWhiteSpace(debugArgs))
                return regularArgs;
            return regularArgs.Append(debugArgs);
        }

        /// <summary>
        /// Stricter than IfCompileDebugger because DebuggerOff must also be false. With
        /// EnableDebugger true and DebuggerOff true, the debugger library is still linked into
        /// libil2cpp but neither IL2CPP_MONO_DEBUGGER nor IL2CPP_MONO_DEBUGGER_DISABLED is defined.
        /// </summary>
        private static Func<CompilationRequestConfiguration, bool> IfEnableDebugger { get; } =
            compilationRequest => compilationRequest.SettingsForConversionAndCompilation.EnableDebugger &&
                                  !compilationRequest.SettingsForConversionAndCompilation.DebuggerOff;

        /// <summary>
        /// True when a non-empty external libil2cpp path is given. The generated program then links
        /// that static library instead of building libil2cpp.
        /// </summary>
        private static Func<CompilationRequestConfiguration, bool>
            IfExternalLibIl2Cpp { get; } = npc =>
                !string.IsNullOrEmpty(npc.SettingsForConversionAndCompilation.ExternalLibIl2Cpp);

        /// <summary>
        /// Exact complement of IfExternalLibIl2Cpp, so each configuration satisfies exactly one of
        /// the two.
        /// </summary>
        public static Func<CompilationRequestConfiguration, bool> IfLibIL2CPP { get; } =
            compilationRequest => !IfExternalLibIl2Cpp(compilationRequest);

        /// <summary>
        /// The lambda reads IfCompileDebugger only when invoked, so it does not matter that that
        /// property is initialized after this one.
        /// </summary>
        private static Func<CompilationRequestConfiguration, bool> IfNotCompileDebugger { get; } =
            npc => !IfCompileDebugger(npc);

        private static Func<CompilationRequestConfiguration, bool>
            IfCompileDebugger { get; } = npc => npc.SettingsForConversionAndCompilation.EnableDebugger;

        private static Func<CompilationRequestConfiguration, bool>
            IfDevelopmentMode { get; } = config => config.SettingsForConversionAndCompilation.DevelopmentMode;

        /// <summary>
        /// Turns the relative data path into native slash form and doubles each backslash. For
        /// example, "Data/Managed" on Windows becomes Data\\Managed in the define value.
        /// </summary>
        private static string DataDirDefine(CompilationRequestConfiguration compilationRequest)
        {
            return "IL2CPP_DEFAULT_DATA_DIR_PATH=" + new NPath(compilationRequest
                    .CompilationSettings.RelativeDataPath).ToString(SlashMode.Native)
                .Replace("\\", "\\\\");
        }
        /// <summary>
        /// Defines the libil2cpp runtime program. It always has exceptions on and leaf input
        /// caching enabled, links the GC, hashing, compression and optional debugger libraries, and
        /// exposes the include paths and defines that generated code and platform programs rely on.
        /// </summary>
        private NativeProgram CreateBigIl2CppNativeProgram(Func<CompilationRequestConfiguration, ILibrary> boehmGc,
            ILibrary xxHash,
            ILibrary zLib, ILibrary monoRuntimeDebugger)
        {
            var il2cpp = new NativeProgram("il2cpp");
            il2cpp.Exceptions.Add(true);
            il2cpp.RTTI.Add(configuration => configuration.ToolChain.EnablingExceptionsRequiresRTTI);

            il2cpp.Libraries.Add(boehmGc);
            il2cpp.Libraries.Add(xxHash);
            il2cpp.Libraries.Add(zLib);
            // The runtime debugger is linked only when EnableDebugger is set, whatever DebuggerOff
            // says.
            il2cpp.Libraries.Add(IfCompileDebugger, monoRuntimeDebugger);

            // Takes every .c and .cpp file under libil2cpp recursively. The two precompiled-header
            // sources and anything under a path containing cmake-build or out/build are left out.
            il2cpp.Sources.Add(LibIL2CPPDirectory.Files(C_CPP, true).Where(f =>
                f.FileName != "pch-cpp.cpp" && f.FileName != "pch-c.c" && !f.ToString().Contains("cmake-build") &&
                !f.ToString().Contains("out/build")));
            // Objective-C sources are compiled only for macOS.
            il2cpp.Sources.Add(configuration => configuration.ToolChain.Platform is MacOSXPlatform,
                LibIL2CPPDirectory.Files(M_MM, true));

            // When a platform distribution directory exists, its libil2cpp folder adds sources
            // and, below, a public include path.
            il2cpp.Sources.Add(IfPlatformHasDistributionDirectory,
                config => (NPath) $"{PlatformDistributionDirectoryFor(config)}/libil2cpp");

            il2cpp.PublicIncludeDirectories.Add((NPath) $"{LibIL2CPPDirectory}/pch");
            il2cpp.PublicIncludeDirectories.Add((NPath) $"{LibIL2CPPDirectory}");
            il2cpp.PublicIncludeDirectories.Add((NPath) $"{Il2CppDistributionDirectory}/external/baselib/Include");
            il2cpp.PublicIncludeDirectories.Add(
                Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli/include"));

            // Picks the baselib platform include folder by platform name. Inside the IL2CPP repo
            // it always uses the IL2CPP distribution; otherwise it uses the platform distribution
            // when one exists.
            il2cpp.PublicIncludeDirectories.Add(config =>
                    (NPath) $"{(IfInIl2CppRepo ? Il2CppDistributionDirectory : PlatformOrIl2CppDistributionDirectory(config))}/external/baselib/Platforms/{config.ToolChain.Platform.Name}/Include");

            il2cpp.PublicIncludeDirectories.Add(IfPlatformHasDistributionDirectory,
                config => (NPath) $"{PlatformDistributionDirectoryFor(config)}/libil2cpp");

            il2cpp.PublicDefines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            il2cpp.PublicDefines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform),
                "BASELIB_USE_DYNAMICLIBRARY=1");
            il2cpp.PublicDefines.Add(IfEnableDebugger, "IL2CPP_MONO_DEBUGGER=1");
            il2cpp.PublicDefines.Add(IfNotCompileDebugger, "IL2CPP_MONO_DEBUGGER_DISABLED");
            il2cpp.PublicDefines.Add("RUNTIME_IL2CPP");
            il2cpp.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.GoogleBenchmark,
                "IL2CPP_GOOGLE_BENCHMARK");
            il2cpp.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.EnableReload,
                "IL2CPP_ENABLE_RELOAD");
            il2cpp.PublicDefines.Add(config => config.ToolChain.Architecture.IsArm64, "TARGET_ARM64");

            // Private define with the default data directory path; see DataDirDefine.
            il2cpp.Defines.Add(DataDirDefine);
            il2cpp.Defines.Add(IfDevelopmentMode, "IL2CPP_DEVELOPMENT=1");
            il2cpp.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");

            // Brotli sources are kept out of lumped compilation.
            il2cpp.NonLumpableFiles.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli"));
            il2cpp.SupportLeafInputCaching.Add(true);

            il2cpp.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors());
            return il2cpp;
        }

        /// <summary>
        /// Registers the conversion action with SetupConversion and wraps its result in a native
        /// program named programname.
        /// </summary>
        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(
            ConversionRequest conversionRequest, CompilationRequest compilationRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation, string programname,
            string[] additionalArgs = null)
        {
            var il2CppRun = SetupConversion(conversionRequest: conversionRequest,
                settingsForConversionAndCompilation: settingsForConversionAndCompilation,
                additionalArgs: additionalArgs);

            return NativeProgramsForConversionResults(il2CppRun, compilationRequest, programname);
        }

        /// <summary>
        /// Holds what one conversion yields for later build steps. The setters are internal, so
        /// only this assembly fills in the values.
        /// </summary>
        public class ConversionResultNativeProgram
        {
            /// <summary>
            /// The converted and compiled C/C++ code from IL2CPP, ready to be consumed in another
            /// NativeProgram via NativeProgram.Libraries.Add
            /// </summary>
            public NativeProgram GeneratedCode { get; internal set; }

            /// <summary>
            /// The converted metadata as passed in via <see cref="ConversionRequest.Metadatadir"/>
            /// </summary>
            public FilesBundle MetadataFiles { get; internal set; }
            
            /// <summary>
            /// The debug symbols files passed via the ConversionRequest.SymbolsFolder for the program currently being inspected
            /// </summary>
            public FilesBundle SymbolFiles { get; internal set; }
        }

        public ConversionResultNativeProgram NativeProgramsForConversionResults(ConversionResult conversionResult,
            CompilationRequest compilationRequest, string programname)
        {
            // The library is just the IL2CPP output
            var generatedNativeProgram = new NativeProgram(programname);
            // Every generated file is a source and is also kept out of lumping, so each compiles
            // on its own.
            generatedNativeProgram.Sources.Add(conversionResult.GeneratedCpp.Files);
            generatedNativeProgram.NonLumpableFiles.Add(conversionResult.GeneratedCpp.Files);
            generatedNativeProgram.IncludeDirectories.Add(conversionResult.GeneratedCpp.Location);
            // With an external libil2cpp, the generated code still needs libil2cpp's public
            // include paths and defines. They are copied here per configuration, since they do not
            // arrive through a linked LibIL2CPP program.
            generatedNativeProgram.IncludeDirectories.Add(IfExternalLibIl2Cpp,
                @if => ReusableNativePrograms.LibIL2CPP.PublicIncludeDirectories.For(@if));

            // A StaticLibIl2Cpp setting forces a static libil2cpp; otherwise a shared build is
            // preferred.
            generatedNativeProgram.Libraries.Add(IfLibIL2CPP,
                @in => new NativeProgramAsLibrary(ReusableNativePrograms.LibIL2CPP)
                    { BuildMode = @in.SettingsForConversionAndCompilation.StaticLibIl2Cpp ? NativeProgramLibraryBuildMode.AlwaysStatic : NativeProgramLibraryBuildMode.PreferShared });
            generatedNativeProgram.Libraries.Add(IfExternalLibIl2Cpp, npc =>
                new StaticLibrary(
                    ((CompilationRequestConfiguration)npc).SettingsForConversionAndCompilation
                    .ExternalLibIl2Cpp));
            // Because the two predicates are complements, exceptions are enabled for every
            // configuration.
            generatedNativeProgram.Exceptions.Add(cfg => IfLibIL2CPP(cfg) || IfExternalLibIl2Cpp(cfg));
            generatedNativeProgram.RTTI.Add(npc =>
                IfLibIL2CPP(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);
            generatedNativeProgram.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug,
                "IL2CPP_DEBUG=1");
            generatedNativeProgram.Defines.Add(IfExternalLibIl2Cpp,
                @is => ReusableNativePrograms.LibIL2CPP.PublicDefines.For(@is));
            // Only when the debugger is compiled in does the configured port become a define, for
            // example IL2CPP_DEBUGGER_PORT=56000 for a port of 56000.
            generatedNativeProgram.Defines.Add(IfCompileDebugger,
                kq => new[] { $"IL2CPP_DEBUGGER_PORT={kq.CompilationSettings.DebuggerPort}" });
            generatedNativeProgram.Defines.Add("HAVE_BDWGC_GC");
            generatedNativeProgram.Defines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            generatedNativeProgram.Defines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform),
                "BASELIB_USE_DYNAMICLIBRARY=1");
            // Leaf input caching is off for generated code, while libil2cpp turns it on.
            generatedNativeProgram.SupportLeafInputCaching.Add(false);

            generatedNativeProgram.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors());

            // Common settings come before the platform hooks, and the request's extra libraries,
            // defines and include directories come last of all.
            ApplySettingsValidForAllPrograms(generatedNativeProgram);

            foreach (PlatformBuildLogic platformBuildLogic in PlatformBuildLogics)
                platformBuildLogic.ConfigureGeneratedCodeProgram(generatedNativeProgram);

            // Each of the three extra lists on the request may be null, and a null list is
            // skipped.
            if (compilationRequest.AdditionalLibraries != null)
            {
                foreach (var p in compilationRequest.AdditionalLibraries)
                {
                    generatedNativeProgram.Libraries.Add(new StaticLibrary(p));
                }
            }

            if (compilationRequest.AdditionalDefines != null)
            {
                foreach (var define in compilationRequest.AdditionalDefines)
                {
                    generatedNativeProgram.Defines.Add(define);
                }
            }

            if (compilationRequest.AdditionalIncludeDirectories != null)
            {
                foreach (var p in compilationRequest.AdditionalIncludeDirectories)
                {
                    generatedNativeProgram.IncludeDirectories.Add(p.ToNPath());
                }
            }

            return new ConversionResultNativeProgram()
            {
                GeneratedCode = generatedNativeProgram,
                MetadataFiles = conversionResult.MetadataFiles,
                SymbolFiles = conversionResult.SymbolFiles
            };
        }

        /// <summary>
        /// Same as the overload below with metadata added to the package.
        /// </summary>
        public AppPackage ConfigureAppPackage(AppPackage appPackage,
            ConversionResultNativeProgram conversionResult)
        {
            return ConfigureAppPackage(appPackage, conversionResult, true);
        }
        
        /// <summary>
        /// Runs every platform's package hook first, so they run even when metadata is skipped.
        /// Then, unless told not to or there is no metadata, it adds the metadata bundle and any
        /// test data files as data files.
        /// </summary>
        public AppPackage ConfigureAppPackage(AppPackage appPackage,
            ConversionResultNativeProgram conversionResult, bool addMetadataToPackage)
        {
            foreach (PlatformBuildLogic platformBuildLogic in PlatformBuildLogics)
                platformBuildLogic.ConfigureAppPackage(appPackage, conversionResult);

            if (!addMetadataToPackage || conversionResult.MetadataFiles == null)
                return appPackage;

            appPackage.DataFiles.Add(config =>
            {
                // Remove the converter's top-level directory name. i.e. MyGame_Data becomes just Data
                var metadataFiles = conversionResult.MetadataFiles with { };
                // The copy made with the with expression takes the new destination, so the shared
                // MetadataFiles bundle keeps its own DestinationSubDirectory. The copy is shallow.
                metadataFiles.DestinationSubDirectory = (NPath)config.CompilationRequestConfiguration.CompilationSettings
                    .RelativeDataPath;

                return metadataFiles;
            });
            // Each test data path is deployed as its own file.
            appPackage.DataFiles.Add(config =>
                config.CompilationRequestConfiguration.CompilationSettings.TestPackageDataFiles
                    .Select(p => new DeployableFile(p)));

            return appPackage;
        }
        
        /// <summary>
        /// Copies metadata into the data directory beside the built executable. For example,
        /// out/bin/game.exe with RelativeDataPath "Data" targets out/bin/Data. It skips the copy
        /// when there is no metadata or it is already there.
        /// </summary>
        public void DeployMetadataFor(BuiltNativeProgram deployed,
            ConversionResultNativeProgram conversionResultNativeProgram, CompilationRequestConfiguration config)
        {
            var deployedNextToExecutable =
                (NPath) $"{deployed.Path.Parent}/{config.CompilationSettings.RelativeDataPath}";
            var metadataFilesDeployedNextToExecutable = conversionResultNativeProgram.MetadataFiles;
            if (metadataFilesDeployedNextToExecutable != null &&
                metadataFilesDeployedNextToExecutable.Location != deployedNextToExecutable)
            {
                // A null file list from DeployTo becomes empty, so AddDependency always gets an
                // array.
                var actualDeployed = metadataFilesDeployedNextToExecutable
                    .DeployTo(deployedNextToExecutable).Files ?? Array.Empty<NPath>();
                // Registers the deployed files as dependencies of the executable path.
                Backend.Current.AddDependency(deployed.Path, actualDeployed);
            }
        }

        /// <summary>
        /// Collects every existing file a flag string refers to. Each flag is tried as written,
        /// URL-unescaped, as the value after '=', and without its first two characters. For
        /// example, --foo="/a/b.txt" finds /a/b.txt through the '=' branch. One file can be added
        /// more than once.
        /// </summary>
        private static NPath[] GetInputFilesFromFlags(string flagsString)
        {
            var list = new List<NPath>();

            foreach (var flag in CompilationSettings.SplitFlags(flagsString))
            {
                var path = new NPath(flag.Trim('"'));
                if (path.FileExists())
                    list.Add(path);

                path = new NPath(Uri.UnescapeDataString(flag).Trim('"'));
                if (path.FileExists())
                    list.Add(path);

                // Leading dashes are removed before splitting on '=', and only the part after the
                // first '=' is checked.
                var things = flag.TrimStart('-').Split('=');
                if (things.Length > 1)
                {
                    path = new NPath(things[1].Trim('"'));
                    if (path.FileExists())
                        list.Add(path);

                    path = new NPath(Uri.UnescapeDataString(things[1]).Trim('"'));
                    if (path.FileExists())
                        list.Add(path);
                }

                if (flag.Length > 2 && flag[0] == '-')
                {
                    // for -framework Foundation or -lxml or -llib.dll, etc.
                    path = new NPath(flag.Substring(2).Trim('"'));
                    if (path.FileExists())
                        list.Add(path);

                    path = new NPath(Uri.UnescapeDataString(flag.Substring(2)).Trim('"'));
                    if (path.FileExists())
                        list.Add(path);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Extension lists for Files(); no leading dot is used.
        /// </summary>
        private static readonly string[] C_CPP = new[] { "c", "cpp" };
        private static readonly string[] M_MM = new[] { "m", "mm" };

        /// <summary>
        /// Debug and unknown configurations get no optimization, FastDebug and Release get Medium,
        /// and Master gets Speed.
        /// </summary>
        internal static OptimizationLevel ConvertSettingsToOptimizationLevel(CompilationSettings settings)
        {
            switch (settings.Configuration)
            {
                case BuildConfiguration.Debug: return OptimizationLevel.None;
                case BuildConfiguration.FastDebug:
                case BuildConfiguration.Release: return OptimizationLevel.Medium;
                case BuildConfiguration.Master: return OptimizationLevel.Speed;
                default: return OptimizationLevel.None;
            }
        }

        /// <summary>
        /// Combines the configured linker flags with those in the linker flags file, via
        /// Utils.CombineLinkerFlags, for the dynamic linker in ApplySettingsValidForAllPrograms.
        /// </summary>
        internal static string[] LinkerSettings(CompilationRequestConfiguration config) =>
            Utils.CombineLinkerFlags(config.CompilationSettings.LinkerFlags,
                config.CompilationSettings.LinkerFlagsFile);
    }
}
