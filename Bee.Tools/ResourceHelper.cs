/*
 * Reads a whole embedded manifest resource as text, throwing ArgumentException naming the resource
 * and assembly location when it is absent, and disposing the stream and reader afterwards.
 */
using System;
using System.IO;
using System.Reflection;

namespace Bee.Tools
{
    public static class ResourceHelper
    {
        public static string ReadTextFromResource(Assembly assembly, string resourceID)
        {
            using var stream = assembly.GetManifestResourceStream(resourceID);
            if (stream is null)
                throw new ArgumentException($"Unable to find resource {resourceID} in {assembly.Location}");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
