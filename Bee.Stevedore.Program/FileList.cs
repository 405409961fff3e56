/*
 * Holds file paths and converts them to and from a JSON object whose "files" key is an array of
 * path strings. ToString writes that shape and ParseFromString reads it, so one's output feeds the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Tools;
using NiceIO;

namespace Bee.Stevedore.Program
{
    public class FileList
    {
        public FileList(NPath[] files)
        {
            Files = files;
        }

        public NPath[] Files { get; }

        public override string ToString()
        {
            var filesToEmit = Files.Select(f => f.ToString()).ToArray();

            var result = new StringBuilder();
            result.Append("{\n");
            // Each path is emitted as its string form at indent level one.
            SimpleJsonWriter.EmitArray(result, "files", filesToEmit, 1, false);
            result.Append("}\n");

            return result.ToString();
        }

        public static FileList Parse(NPath file)
        {
            return ParseFromString(file.ReadAllText());
        }

        public static FileList ParseFromString(string jsonString)
        {
            var json = SimpleJsonReader.ReadObject(jsonString, null);
            // A null result from ReadObject is reported as a ParseException.
            if (json == null)
                throw new ParseException("invalid JSON");
            // A missing key or any non-list value fails the pattern and throws.
            if (json.GetValueOrDefault("files") is not List<object> files)
                throw new ParseException("FileList didn't have a valid 'files' entry");

            return new FileList(files.Select(f => new NPath(f as string)).ToArray());
        }
        
        public class ParseException : Exception
        {
            public ParseException(string message) : base(message)
            {}
        }
    }
}
