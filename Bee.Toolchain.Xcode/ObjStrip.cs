/*
 * Schedules a build step that runs the Xcode SDK's strip tool on an input binary, writing to an
 * intermediate artifact, and then passes that artifact to code signing, which produces the
 * requested target file. The intermediate's name is a hash of the input path, the strip level and
 * the SDK version, so each combination gets its own artifact.
 */
using System;
using Bee.Core;
using NiceIO;

namespace Bee.Toolchain.Xcode;

// Source: https://www.unix.com/man-page/osx/1/strip/
public static class ObjStrip
{
    public enum StripLevel
    {
        DebugSymbolTable,
        AllLocalSymbols
    }

    public static NPath Setup(XcodeSdk sdk, NPath inputFile, NPath targetFile, StripLevel stripLevel)
    {
        var stripExe = sdk.BinPath.Combine("strip");
        var hash = new Bee.Tools.KnuthHash();
        hash.Add(inputFile);
        hash.Add(stripLevel);
        hash.Add(sdk.Version.ToString());
        // The hash-derived file name keeps stripped outputs with different inputs, levels or SDK
        // versions from overwriting each other under the shared artifacts directory.
        var outputFile = Backend.Current.ArtifactsPath.Combine("XcodeObjStrip", hash.ShortFileNameSafeString);

        Backend.Current.AddAction(
            "XcodeObjStrip",
            new[] { outputFile },
            new[] { stripExe, inputFile },
            stripExe.InQuotesResolved(),
            new[] { GetCommandLineSwitch(stripLevel), inputFile.InQuotes(), "-o", outputFile.InQuotes() });
        
        // Signing runs on the stripped artifact, so the returned target file is the signed result,
        // not the raw strip output.
        CodeSign.Setup(outputFile, targetFile);
        return targetFile;
    }

    private static string GetCommandLineSwitch(StripLevel stripLevel)
    {
        switch (stripLevel)
        {
            case StripLevel.DebugSymbolTable: return "-S";
            case StripLevel.AllLocalSymbols: return "-x";
            // An undefined enum value, such as a cast integer, throws here instead of producing a
            // strip command without a switch.
            default: throw new ArgumentOutOfRangeException(nameof(stripLevel), stripLevel, null);
        }
    }
}
