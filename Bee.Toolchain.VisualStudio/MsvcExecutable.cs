/*
 * Records an MSVC-built executable on top of the generic executable, adding paths to its
 * non-stripped and stripped symbols. Deployment goes through the base record and then picks both
 * symbol paths again from the deployed symbol files by file name. ToString and PrintMembers follow
 * the record printing pattern so that both paths are included.
 */
using System.Linq;
using System.Text;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.VisualStudio;

public record MsvcExecutable : Executable
{
    public NPath NonStrippedSymbols
    {
        get;
        private init;
    }

    public NPath StrippedSymbols
    {
        get;
        private init;
    }

    protected override BuiltNativeProgram DeployToInternal(
        NPath destinationDirectory,
        NPath destinationSubDirectory)
    {
        var generic = (MsvcExecutable)base.DeployToInternal(destinationDirectory, destinationSubDirectory);
        // A symbol path whose file name has no match among the deployed symbols becomes null.
        return generic with
        {
            NonStrippedSymbols = generic.Symbols.Files.FirstOrDefault(s => s.FileName == NonStrippedSymbols?.FileName),
            StrippedSymbols = generic.Symbols.Files.FirstOrDefault(s => s.FileName == StrippedSymbols?.FileName)
        };
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("MsvcExecutable");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, so a space is always added before the brace.
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("NonStrippedSymbols = ");
        builder.Append((object)NonStrippedSymbols);
        builder.Append(", StrippedSymbols = ");
        builder.Append((object)StrippedSymbols);
        return true;
    }
}
