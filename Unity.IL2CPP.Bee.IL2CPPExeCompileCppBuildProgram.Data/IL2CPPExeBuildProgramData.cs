/*
 * Defines a three-value mode enum and a plain data class that carries one mode together with
 * environment, compilation, conversion and shared settings data in public fields.
 */
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public enum Mode
    {
        OnlyConvert,
        ConvertAndCompileThroughNativeProgram,
        OnlyCompileThroughNativeProgram
    }

    public class IL2CPPExeBuildProgramData
    {
        public Mode Mode;
        public EnvironmentData EnvironmentData;
        public CompilationRequest CompilationRequest;
        public ConversionRequest ConversionRequest;
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation;
    }
}
