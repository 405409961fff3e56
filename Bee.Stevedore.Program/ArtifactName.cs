namespace Bee.Stevedore.Program
{
    // Encapsulates a string that is intended as a package name: alphanumeric characters and hyphens, underscores, dots
    // and plus signs, which are to be allowed in certain contexts (like the local artifacts folder name and the
    // ArtifactId where there must be none of those else the build process will choke somewhere along the way).
    //
    public struct ArtifactName
    {
        public string Value { get; }

        public ArtifactName(string value)
        {
            Value = value;

            // The check runs after the assignment, so a bad name throws from the constructor. A
            // default-constructed struct skips it, and its Value is null.
            InvalidNameException.Check(Value, "artifact name", allowedNameCharacters: InvalidNameException.NonIdentiferLikeCharacters);
        }

        public override string ToString()
        {
            return Value;
        }

        public static implicit operator string(ArtifactName name)
        {
            return name.Value;
        }

        // Useful because of FullArtifactPath being able to exceed maximum path lengths on Windows, poking up against
        // https://docs.microsoft.com/en-us/windows/win32/fileio/naming-a-file?redirectedfrom=MSDN#maximum-path-length-limitation
        //
        // <platform-specific provisional path to avoid max path length breach>\cache\artifacts\<artifactname>
        //
        public static int WindowsPreferredMaxNameLength = 28;
    }
}
