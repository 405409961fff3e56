/*
 * Records the outputs of an MSVC-built DLL on top of the generic dynamic library: its import
 * library, an optional Windows metadata file and two symbol paths. Deployment first goes through
 * the base record and then points the metadata and symbol paths at their deployed counterparts.
 * Files and Paths add the metadata file and the import library to the base lists. ToString and
 * PrintMembers follow the record printing pattern so the extra members show up.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;

namespace Bee.Toolchain.VisualStudio;

public record MsvcDynamicLibrary : DynamicLibrary
{
    public new StaticLibrary ImportLibrary
    {
        get;
        init;
    }

    public DeployableFile WindowsMetadataFile
    {
        get;
        init;
    }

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

    public NPath WindowsMetadata => WindowsMetadataFile?.Path;

    protected override BuiltNativeProgram DeployToInternal(NPath destinationDirectory, NPath destinationSubDirectory)
    {
        var generic = (MsvcDynamicLibrary)base.DeployToInternal(destinationDirectory, destinationSubDirectory);
        // Each symbol path is matched by file name against the deployed symbol files, and it
        // becomes null when none matches.
        return generic with
        {
            WindowsMetadataFile = WindowsMetadataFile?.DeployTo(destinationDirectory, destinationSubDirectory),
            NonStrippedSymbols = generic.Symbols.Files.FirstOrDefault(s => s.FileName == NonStrippedSymbols?.FileName),
            StrippedSymbols = generic.Symbols.Files.FirstOrDefault(s => s.FileName == StrippedSymbols?.FileName)
        };
    }

    /// <summary>
    /// ToArray fixes the list once, so enumerating it again does not repeat the append.
    /// </summary>
    public override IEnumerable<NPath> Files => base.Files.AppendExcludingNulls(WindowsMetadata, ImportLibrary?.Path).ToArray();

    /// <summary>
    /// Like Files, this drops a missing metadata file or import library.
    /// </summary>
    public override NPath[] Paths => base.Paths.AppendExcludingNulls(WindowsMetadata, ImportLibrary?.Path).ToArray();

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("MsvcDynamicLibrary");
        stringBuilder.Append(" { ");
        // PrintMembers here always returns true, so a space always comes before the closing brace.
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

        builder.Append("ImportLibrary = ");
        builder.Append((object)ImportLibrary);
        builder.Append(", WindowsMetadataFile = ");
        builder.Append((object)WindowsMetadataFile);
        builder.Append(", NonStrippedSymbols = ");
        builder.Append((object)NonStrippedSymbols);
        builder.Append(", StrippedSymbols = ");
        builder.Append((object)StrippedSymbols);
        builder.Append(", WindowsMetadata = ");
        builder.Append((object)WindowsMetadata);
        return true;
    }
}
