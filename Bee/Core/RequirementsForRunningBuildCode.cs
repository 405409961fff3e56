/*
 * Sets up the environment for running build code and tears it down afterwards. The constructor
 * makes the backend current and installs a recording, write-guarded file system for NPath. Dispose
 * reports every glob, stat and file read to the backend as graph influences, then clears the
 * backend and disposes the file-system token.
 */
using System;
using System.IO;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.Stevedore;
using JetBrains.Annotations;
using NiceIO;

namespace Bee.Core
{
    class RequirementsForRunningBuildCode : IDisposable
    {
        internal readonly StevedoreUnpacker StevedoreUnpacker;
        private readonly IDisposable _fileSystemDisposeToken;

        public BuildProgramFileSystem BuildProgramFileSystem { get; }

        public RequirementsForRunningBuildCode(Backend backend)
        {
            Backend.Current = backend;
            StevedoreUnpacker = new StevedoreUnpacker(backend);
            BuildProgramFileSystem = new BuildProgramFileSystem(new SteveVirtualFileSystem(backend));
            _fileSystemDisposeToken = NPath.WithFileSystem(BuildProgramFileSystem);

        }

        public void Dispose()
        {
            // These registrations go through Backend.Current, so they must happen before it is
            // cleared below. A listing made with AllDirectories is registered as a recursive glob.
            foreach (var (directory, filter, searchOption) in BuildProgramFileSystem.GetExecutedGlobs())
            {
                Backend.Current.RegisterGlobInfluencingGraph(directory, new[] { filter }, searchOption == SearchOption.AllDirectories);
            }
            Backend.Current.RegisterStatInfluencingGraph(BuildProgramFileSystem.GetPathsThatWereStatted());
            Backend.Current.RegisterFileInfluencingGraph(BuildProgramFileSystem.GetFilesWhoseContentsWereRead());
            Backend.Current = null;
            _fileSystemDisposeToken?.Dispose();
        }
    }
}
