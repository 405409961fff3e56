/*
 * Compiles CUDA .cu sources into .obj files with nvcc on Windows. For each input, CudaCompiler
 * merges the global and per-file defines and include folders, builds CudaCompilerSettings from its
 * defaults, gives the file its own PDB and returns a compilation instruction. CudaCompilerSettings
 * turns those settings into the nvcc command line. It uses an MSVC installation found on the host
 * as the host compiler and passes the MSVC-side flags through one quoted -Xcompiler argument.
 * Precompiled headers are never produced.
 */
namespace Bee.Toolchain.VisualStudio;

using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Toolchain.VisualStudio.MsvcVersions;

public sealed class CudaCompiler : CLikeCompiler
{
    public override string ObjectExtension { get; } = "obj";
    public override string[] SupportedExtensions { get; } = new[] { "cu" };

    public Version ToolsetVersion { get; }

    /// <summary>
    /// Looked up again on every access from the installed MSVC list, taking the first result. When
    /// none is found it is null, and command-line generation then throws.
    /// </summary>
    public MsvcInstallation msvcInstallation => MsvcInstallation.Locator.ScanForSystemInstalledSdks(false).FirstOrDefault();
    public bool LinkCudaLibFlag { get; set; }

    public CudaCompiler(string actionNameSuffix, Architecture targetArchitecture, Platform targetPlatform, Sdk cudasdk, CLikeCompilerSettings defaultSettings = null)
        : base(actionNameSuffix, targetArchitecture, targetPlatform, cudasdk, defaultSettings)
    {
        // Replaces whatever defaultSettings the base constructor stored with a static runtime, C++
        // and four CRT and WinSock deprecation defines. Every per-file settings object is built on
        // top of these.
        DefaultSettings = new CudaCompilerSettings()
            .WithCompilerRuntimeLibrary(CompilerRuntimeLibrary.Static)
            .WithLanguage(Language.Cpp)
            .WithDefines(new[] { "_CRT_SECURE_NO_DEPRECATE", "_SCL_SECURE_NO_DEPRECATE", "_WINSOCK_DEPRECATED_NO_WARNINGS", "_CRT_NONSTDC_NO_DEPRECATE" });
        ToolsetVersion = cudasdk.Version;
    }

    public override ObjectFileProductionInstructions ObjectProduceInstructionsFor(NativeProgram nativeProgram, NativeProgramConfiguration config, ArtifactLocationPolicy artifactLocationPolicy, NPath inputFile, NPath[] allIncludes, string[] allDefines)
    {
        var fileLanguage = FileLanguage.FromPath(inputFile);

        string[] fileSpecificDefines = config.CodeGen == CodeGen.Debug ? new[] { "_DEBUG" } : new[] { "NDEBUG" };
        // Defines are ordered global, then per-file, then the _DEBUG or NDEBUG for this
        // configuration. Distinct keeps the first occurrence of each.
        var actualDefines = allDefines.Concat(nativeProgram.PerFileDefines.For(inputFile, config)).Concat(fileSpecificDefines).Distinct().ToArray();

        var actualIncludeDirs = allIncludes.Concat(nativeProgram.PerFileIncludeDirectories.For(inputFile, config)).Distinct().ToArray();

        var settings = DefaultSettings
            .WithLanguage(fileLanguage)
            .WithDefines(actualDefines)
            .WithIncludeDirectories(actualIncludeDirs)
            .CompilerSettingsFor(nativeProgram, config, inputFile, artifactLocationPolicy);
        // The cast holds because DefaultSettings is a CudaCompilerSettings and the With chain
        // keeps the record type. The PDB name joins the base name (without extension) and the
        // input name: program "Game" and input kernel.cu give <root>/Gamekernel_compiler.pdb.
        settings = ((CudaCompilerSettings)settings)
            .WithPDB(artifactLocationPolicy.Root.Combine(new NPath(settings.DebugSymbolFilename ?? nativeProgram.OutputName.For(config) ?? nativeProgram.Name).FileNameWithoutExtension + inputFile.FileNameWithoutExtension + "_compiler.pdb"));

        // This flag is set on the compiler as a side effect of every file it produces instructions
        // for.
        LinkCudaLibFlag = true;
        return new CLikeCompilationUnitInstruction(settings, config.ToolChain.BeeCudaCompiler, inputFile, artifactLocationPolicy);
    }

    protected override NPath SetupOutputPCH(NPath outputPch, NPath inputPch, CLikeCompilerSettings settings, CLikeCompiler compiler)
    {
        // Returning null means no precompiled header is ever created for CUDA sources.
        return null;
    }
}

public record CudaCompilerSettings : CLikeCompilerSettings
{
    public DebugInformationFormat DebugInformationFormat { get; internal init; } = DebugInformationFormat.ProgramDatabase;
    public CompilerRuntimeLibrary CompilerRuntimeLibrary { get; internal init; } = CompilerRuntimeLibrary.Static;
    public NPath PDB { get; internal init; }
    public IteratorDebugging IteratorDebugging { get; internal init; }

    IEnumerable<string> CommandLineArgumentsTransferToMsvcCompiler(CudaCompiler compiler, NPath createOutputPchAt)
    {
        // Only the plain Dynamic and Static choices switch to the debug runtime in Debug builds.
        // Any other value leaves an empty flag. Every later item starts with a space, so joining
        // them yields space-separated flags.
        string runtimeStr = "";
        switch (CompilerRuntimeLibrary)
        {
            case CompilerRuntimeLibrary.Dynamic_ForceRelease:
                runtimeStr = "/MD";
                break;
            case CompilerRuntimeLibrary.Dynamic:
                runtimeStr = CodeGen == CodeGen.Debug ? "/MDd" : "/MD";
                break;
            case CompilerRuntimeLibrary.Static_ForceRelease:
                runtimeStr = "/MT";
                break;
            case CompilerRuntimeLibrary.Static:
                runtimeStr = CodeGen == CodeGen.Debug ? "/MTd" : "/MT";
                break;
        }
        yield return runtimeStr;

        // All three defines come from the single IteratorDebugging value, and the level is that
        // enum's integer value.
        yield return $" /D_SECURE_SCL={(IteratorDebugging != IteratorDebugging.None ? 1 : 0)}";
        yield return $" /D_ITERATOR_DEBUG_LEVEL={(int)IteratorDebugging}";
        yield return $" /D_HAS_ITERATOR_DEBUGGING={(IteratorDebugging == IteratorDebugging.DebuggableIterators ? 1 : 0)}";
        if (compiler.TargetArchitecture.Bits == 64)
            yield return " /D_WIN64";

        if (CodeGen == CodeGen.Release)
            yield return " /O2";

        switch (DebugInformationFormat)
        {
            case DebugInformationFormat.None:
                break;
            case DebugInformationFormat.C7Compatible:
                yield return " /Z7 ";
                break;
            case DebugInformationFormat.ProgramDatabase:
                yield return " /Zi ";
                yield return " /Zf ";
                break;
            case DebugInformationFormat.ProgramDatabaseForEditAndContinue:
                yield return " /ZI ";
                break;
        }

        // /FS serializes PDB writes so parallel compilations can share one PDB, and /Fd names that
        // PDB.
        if (DebugInformationFormat != DebugInformationFormat.None)
        {
            yield return " /FS ";
            yield return $"/Fd{PdbPathUsedFor(createOutputPchAt).InQuotesResolved()}";
        }
    }

    NPath PdbPath => PdbPathUsedFor();
    NPath PdbPathUsedFor(NPath createOutputPchAt = null)
    {
        if (OutputPCH != null || createOutputPchAt != null)
        {
            var actualOutputPCH = OutputPCH ?? createOutputPchAt;
            // With PDB out/Gamekernel_compiler.pdb and PCH pch-abc.pch, this gives
            // out/Gamekernel_compiler-abc.pdb. A PCH name without a dash throws
            // IndexOutOfRangeException.
            return PDB.Parent.Combine(PDB.FileNameWithoutExtension + "-" + actualOutputPCH.FileNameWithoutExtension.Split('-')[1]).ChangeExtension("pdb");
        }

        return PDB;
    }
    public sealed override IEnumerable<string> CommandLineInfluencingCompilationFor(CLikeCompiler compiler, NPath outputObjectFile, NPath inputCppFile, NPath createOutputPchAt, NPath headerToCreateOutputPCHFrom)
    {
        // Expects compiler to be a CudaCompiler; any other type arrives here as null.
        foreach (var entry in CommandLineInfluencingCompilationForInternal(compiler as CudaCompiler, outputObjectFile, inputCppFile, createOutputPchAt, headerToCreateOutputPCHFrom))
            yield return entry;
    }

    protected virtual IEnumerable<string> CommandLineInfluencingCompilationForInternal(CudaCompiler compiler, NPath outputObjectFile, NPath inputCppFile, NPath createOutputPchAt, NPath headerToCreateOutputPCHFrom)
    {
        // nvcc compiles the host-side C++ in .cu files with MSVC, located through -ccbin below, so
        // an MSVC installation is required.
        if (compiler.msvcInstallation == null)
            throw new ArgumentException("CUDA Compiler must need to find msvc installation, because .cu cuda file may have cpp language");

        // Every build targets the fixed GPU architecture sm_52.
        yield return "-arch=sm_52";
        var hostPath = compiler.msvcInstallation.GetVSToolPath(compiler.Sdk.Architecture).InQuotes(SlashMode.Backward);
        yield return "-ccbin " + hostPath;

        foreach (var includeFolder in ProjectIncludeDirectories)
        {
            var includeDirectoryPath = includeFolder.InQuotesResolved();
            yield return "-I" + includeDirectoryPath;
        }

        // This single entry carries two flags, device and host debug info.
        if (CodeGen == CodeGen.Debug)
            yield return "-G -g";

        if (CodeGen == CodeGen.Release)
            yield return "-DNDEBUG";

        // -c compiles only, for every target. -cudart static links the static CUDA runtime.
        // -allow-unsupported-compiler lets nvcc accept host MSVC versions it does not list.
        yield return "-c";
        // These runtime and register options are emitted only for 64-bit targets.
        if (compiler.TargetArchitecture.Bits == 64)
            yield return "-m64 -cudart static -maxrregcount=0 --expt-relaxed-constexpr -allow-unsupported-compiler";

        yield return "-DNOMINMAX";
        if (compiler.TargetArchitecture.Bits == 64)
            yield return "-DWIN64";

        string cl_flags = "";
        foreach (var cl_flagValue in CommandLineArgumentsTransferToMsvcCompiler(compiler, createOutputPchAt))
            cl_flags += cl_flagValue;

        // All MSVC flags collected above go to the host compiler as one double-quoted argument.
        yield return "-Xcompiler \"" + cl_flags + "\"";

        // The output object comes next and the input file is always last.
        yield return "-o " + outputObjectFile.InQuotesResolved();
        yield return inputCppFile.InQuotesResolved();
    }

    public override string WarningStringForUnusedVariable => "4189";
}
public static class CudaCompilerSettingsExtensions
{
    /// <summary>
    /// A record's with expression clones the runtime type, so casting back to T succeeds for
    /// derived settings types.
    /// </summary>
    public static T WithPDB<T>(this T _this, NPath pdb) where T : CudaCompilerSettings
    {
        return (T)((CudaCompilerSettings)_this with { PDB = pdb });
    }

    public static T WithCompilerRuntimeLibrary<T>(this T _this, CompilerRuntimeLibrary value) where T : CudaCompilerSettings
    {
        return (T)((CudaCompilerSettings)_this with { CompilerRuntimeLibrary = value });
    }
}
