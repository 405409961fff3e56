using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.Core;

/// <summary>
/// Represents a directory of deployable files.
/// </summary>
public record DeployableDirectory : DeployablesCollection<DeployableDirectory, DeployableFile>
{
    /// <summary>
    /// Creates a new deployable directory.
    /// Directory is scanned for all files (recursively) that are then added as <see cref="DeployableFile"/>
    /// to <see cref="DeployablesCollection{TSelf,TDeployable}.Deployables"/>.
    /// </summary>
    /// <param name="directory">source of all files that are added to this directory</param>
    public static DeployableDirectory FromDirectory(NPath directory)
    {
        var files = directory.Files(true);
        return FromDirectoryAndFiles(directory, files);
    }

    /// <summary>
    /// Creates a new deployable directory with all specified files added to
    /// <see cref="DeployablesCollection{TSelf,TDeployable}.Deployables"/>. <see cref="NPath"/>s in
    /// <paramref name="files"/> lie within <paramref name="directory"/> and are given the way it is,
    /// absolute or relative to the current directory.
    /// </summary>
    /// <param name="directory">source of all files that are added to this directory</param>
    /// <param name="files">files to add; within <paramref name="directory"/>, absolute or relative to the current directory as it is</param>
    public static DeployableDirectory FromDirectoryAndFiles(NPath directory, IEnumerable<NPath> files)
    {
        // The collection initializer calls Add on the Deployables collection the instance already
        // has, rather than assigning a new one. Each file is paired with its path relative to
        // directory.
        return new()
        {
            DirectoryPath = directory,
            Deployables = { files.Select(f => new DeployableFile(f, f.RelativeTo(directory))) }
        };
    }
    
    private readonly NPath _directoryPath;

    /// <summary>
    /// This directory's path.
    /// </summary>
    public NPath DirectoryPath
    {
        get { return _directoryPath; }
        // Use record copy via `with` or <see cref="DeployTo"/>/<see cref="Subdirectory"/>
        // to modify an unchanging instance.
        init { _directoryPath = value; }
    }

    /// <inheritdoc />
    public override NPath Path => DirectoryPath;

    /// <summary>
    /// Deploys this directory and all its <see cref="DeployableFile"/>s to <paramref name="destinationDirectory"/>.
    /// Note that <see cref="DirectoryPath"/> is updated so that it is still valid after the call.
    /// </summary>
    /// <param name="destinationDirectory">destination to deploy to</param>
    /// <param name="destinationSubDirectory">if specified, this directory will be deployed into this sub-directory of <paramref name="destinationDirectory"/></param>
    /// <remarks>
    /// This is an immutable operation; a copy of this instance with updated <see cref="DeployableFile.DestinationPath"/>s is returned.
    /// </remarks>
    /// <returns>copy of this with updated <see cref="DeployableFile.DestinationPath"/>s</returns>
    protected override DeployableDirectory DeployToInternal(NPath destinationDirectory,
        NPath destinationSubDirectory)
    {
        // Built from the same arguments passed to the base call, so DirectoryPath matches where
        // the files are deployed; e.g. "out" with "lib" gives "out/lib".
        var destinationPath = destinationDirectory.Combine(destinationSubDirectory);
        // `with` keeps the deployables already retargeted by the base call and replaces only
        // DirectoryPath.
        return base.DeployToInternal(destinationDirectory, destinationSubDirectory) with
        {
            DirectoryPath = destinationPath
        };
    }

    /// <summary>
    /// Returns a subdirectory of this instance for the specified relative path.
    /// The resulting <see cref="DeployableDirectory"/> will contain only those
    /// <see cref="DeployableFile"/>s whose <see cref="DeployableFile.DestinationSubDirectory"/> exists within
    /// <paramref name="subdirectoryRelativePath"/>, with relative adjusted
    /// <see cref="DeployableFile.DestinationSubDirectory"/>s.
    /// </summary>
    /// <param name="subdirectoryRelativePath">subdirectory to get; e.g. "dir1/dir2"</param>
    public virtual DeployableDirectory Subdirectory(NPath subdirectoryRelativePath)
    {
        var subdirectoryPath = DirectoryPath.Combine(subdirectoryRelativePath);
        // Builds a fresh instance rather than using `with`, so only DirectoryPath and Deployables
        // carry over. A file is kept when its DestinationSubDirectory is the subdirectory itself
        // or lies below it, and is then rebased onto it: for "dir1", "dir1/dir2" is kept as
        // "dir2", while "other" is dropped.
        return new()
        {
            DirectoryPath = subdirectoryPath,
            Deployables =
            {
                Deployables
                    .Where(d => d.DestinationSubDirectory.IsSameAsOrChildOf(subdirectoryRelativePath))
                    .Select(d => d with { DestinationSubDirectory = d.DestinationSubDirectory.RelativeTo(subdirectoryRelativePath) })
            }
        };
    }
}
