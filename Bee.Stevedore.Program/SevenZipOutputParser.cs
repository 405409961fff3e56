using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Bee.Tools;
using NiceIO;

#nullable disable

namespace Bee.Stevedore.Program
{
    public static class SevenZipOutputParser
    {
        //line format of files we actually want to parse
        //FILENAME, EXT = TYPE
        //Path = *
        //Folder = +/-
        //Size = *
        //Packed Size = *

        //example output
        //7-Zip 19.00 (x64)
        //                                       
        //Scanning the drive for archives:
        //1 file, 243522432 bytes (233 MiB)
        //Listing archive: C:\Users\user\AppData\Local\StevedoreArtifactCache\repo\artifact(0123abcd)[v1.0]\repo+artifact(0123abcd)[v1.0].tar.gz
        //--
        //Path = C:\Users\user\AppData\Local\StevedoreArtifactCache\repo\artifact(0123abcd)[v1.0]\repo+artifact(0123abcd)[v1.0].tar.gz
        //Type = gzip
        //Physical Size = 243522432
        //Method = Deflate
        //Characteristics = Attrib Time
        //Headers Size = 10
        //Code Page = UTF-8
        //
        //----------
        //Path = repo+artifact(0123abcd)[v1.0].tar
        //Type = tar
        //Offset = 5120
        //Physical Size = 1502233600
        //Headers Size = 27315712
        //Code Page = UTF-8

        //Files that are at the end of the list, that we do not want to parse for install
        //it not even a list anymore, but a method of parsing what we want
        //    --- Summary info ---
        //Open warnings: 0
        //
        //Open errors: 0
        //
        //Open streams: 0
        //
        //Errors: 0
        //
        //Warnings: 0
        static readonly Regex ListRegex = new Regex(
                @"(((Path = (?<Path>.*))|" +
                @"(Folder = (?<Folder>.*))|" +
                @"(Size = (?<Size>.*))|" +
                @"(Attributes = (?<Attributes>.*))|" +
                @"([^\n]+ = [^\n]*))\n" + // Catch-all for properties we don't care about - see example above.
                ")+");

        /// <summary>
        /// Each match is one block of consecutive "key = value" lines. Blocks without Size, such as
        /// archive headers, are skipped, along with folders.
        /// </summary>
        public static IEnumerable<string> ParseListResult(string stdOut)
        {
            foreach (Match match in ListRegex.Matches(stdOut))
            {
                if (!match.Groups["Size"].Success)
                {
                    continue;
                }

                // Folder "+" marks a directory; "-" or an absent property counts as a file.
                if (match.Groups["Folder"].Success && match.Groups["Folder"].Value == "+")
                {
                    continue;   //is folder
                }

                // A "D" anywhere in Attributes counts as a directory attribute.
                if (match.Groups["Attributes"].Success && match.Groups["Attributes"].Value.Contains("D"))
                {
                    continue;   //is folder (this is how files from src tarball of Unity have directory designation)
                }

                // Trim removes the trailing '\r' left by CRLF output, since the pattern captures
                // up to "\n".
                yield return match.Groups["Path"].Value.Trim();
            }
        }

        /// <summary>
        /// Parses a list of files from a result and outputs them as a Json file, intended to be consumed by <see cref="FileListDrivenCopier">FileListDrivenCopier</see> for targeted installation purposes.
        /// </summary>
        /// <param name="result"><see cref="ExecuteResult">ExecuteResult</see> from 7zip executable.</param>
        /// <param name="fileList"><see cref="NPath">NPath</see> to a file in which to dump the list of files</param>
        public static void ParseListResultAndOutputFileList(ExecuteResult result, NPath fileList)
        {
            string[] arrayOfFiles = ParseListResult(result.StdOut).ToArray();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            SimpleJsonWriter.EmitArray(sb, "files", arrayOfFiles, indentation: 1, isLast: false);
            sb.Append("}\n");
            // The path is made absolute before writing, so a relative path resolves against the
            // current directory.
            fileList.MakeAbsolute().WriteAllText(sb.ToString());
        }
    }
}
