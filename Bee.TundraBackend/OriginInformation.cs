#nullable enable

namespace Bee.TundraBackend
{
    // This class is used to trace from a node in the Tundra DAG to the BuildProgram that defined that node.
    // Slightly confusingly, the `DownStreamJsonConverter` of Backend/Tundra.cs handles converting these objects to JSON
    // In addition, `DownStreamStateInformation` gathers a hash of BuildPrograms that have been referenced by the DAG, so we can rerun Tundra when the
    // buildprograms, or something that they depend on has changed.
    public record OriginInformation
    {
        /// <summary>
        /// As a record, two origins are equal when BuildProgram and IsInputFile both match.
        /// </summary>
        public string? BuildProgram;
        public bool IsInputFile;
    }
}
