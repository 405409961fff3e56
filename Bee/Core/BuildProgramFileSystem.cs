/*
 * Wraps another NPath file system so that build code can only observe the disk. The overridden
 * reads, existence checks, attribute queries and directory listings are forwarded to the base file
 * system and recorded. Each write, delete, move, copy, link or attribute change throws
 * InvalidOperationException unless a temporary-writes token is active. Directory listings are
 * cached per (directory, filter, search option) and returned sorted, and the current directory is
 * cached after the first query. When the build code has finished, GetExecutedGlobs,
 * GetPathsThatWereStatted and GetFilesWhoseContentsWereRead expose what it observed, so a caller
 * can register those inputs with the build graph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public class BuildProgramFileSystem : NPath.RelayingFileSystem
    {
        /// <summary>
        /// Handed out by TemporarilyAllowFileSystemWritesForLegacyCode. While it is the current
        /// token, the write guards let operations through. Disposing it clears the field, which
        /// turns the guards back on.
        /// </summary>
        private class TemporarilyAllowWritesToken : IDisposable
        {
            public BuildProgramFileSystem _buildProgramFileSystem;

            public void Dispose()
            {
                _buildProgramFileSystem._currentTemporarilyAllowWritesToken = null;
            }
        }

        /// <summary>
        /// Null means writes are blocked. Only one token can be outstanding at a time.
        /// </summary>
        private TemporarilyAllowWritesToken _currentTemporarilyAllowWritesToken;

        /// <summary>
        /// Null until the first get or set. After that, the base file system is not asked again, so
        /// a change to the process directory made outside this class is not seen.
        /// </summary>
        private NPath CachedCurrentDirectory { get; set; }

        /// <summary>
        /// Keyed by the full listing request, so the same directory with another filter or
        /// recursion setting is a separate entry. The keys also serve as the record of globs the
        /// build code executed.
        /// </summary>
        private readonly Dictionary<(NPath directory, string filter, SearchOption searchOption), NPath[]> _directoryGetFilesCache = new Dictionary<(NPath directory, string filter, SearchOption searchOption), NPath[]>();
        private readonly Dictionary<(NPath directory, string filter, SearchOption searchOption), NPath[]> _directoryGetDirectoriesCache = new Dictionary<(NPath directory, string filter, SearchOption searchOption), NPath[]>();
        /// <summary>
        /// These are lists, not sets: a path that is read or queried repeatedly appears once per
        /// call.
        /// </summary>
        private readonly List<NPath> _filesWhoseContentsWereRead = new List<NPath>();
        private readonly List<NPath> _pathsThatWereStatted = new List<NPath>();

        /// <summary>
        /// When no base is given, this wraps whatever NPath file system is active at construction
        /// time.
        /// </summary>
        public BuildProgramFileSystem(NPath.FileSystem baseFileSystem = null) : base(baseFileSystem ?? NPath.FileSystem.Active)
        {
        }

        public override NPath Directory_GetCurrentDirectory()
        {
            if (CachedCurrentDirectory != null)
                return CachedCurrentDirectory;
            CachedCurrentDirectory = BaseFileSystem.Directory_GetCurrentDirectory();
            return CachedCurrentDirectory;
        }

        public override void Directory_SetCurrentDirectory(NPath directoryPath)
        {
            // The cache is updated before forwarding, so later gets do not reach the base.
            CachedCurrentDirectory = directoryPath;
            BaseFileSystem.Directory_SetCurrentDirectory(directoryPath);
        }

        public override NPath[] Directory_GetFiles(NPath path, string filter, SearchOption searchOptions)
        {
            var key = (path, filter, searchOptions);
            // A cached null, left by a failed listing, counts as a miss, so the listing is
            // retried.
            if (_directoryGetFilesCache.TryGetValue(key, out var files) && files != null)
                return files;

            // The finally block stores the result even when the base throws. In that case files is
            // null, but the key still lands in the cache and is therefore reported by
            // GetExecutedGlobs.
            try
            {
                files = base.Directory_GetFiles(path, filter, searchOptions);
            }
            finally 
            {
                _directoryGetFilesCache[key] = files;
            }

            // Sorting in place also sorts the array held in the cache, so cache hits return the
            // same ordered array. For example, a base result of [b.cs, a.cs] is cached and
            // returned as [a.cs, b.cs].
            Array.Sort(files);
            return files;
        }

        internal (NPath directory, string filter, SearchOption searchOption)[] GetExecutedGlobs()
        {
            // Combines the file and directory listing keys and orders them by directory. A request
            // made both as a file listing and as a directory listing appears twice.
            return _directoryGetFilesCache.Keys.Concat(_directoryGetDirectoriesCache.Keys).OrderBy(i => i.directory).ToArray();
        }

        internal NPath[] GetPathsThatWereStatted()
        {
            return _pathsThatWereStatted.ToArray();
        }

        internal NPath[] GetFilesWhoseContentsWereRead()
        {
            return _filesWhoseContentsWereRead.ToArray();
        }

        /// <summary>
        /// Mirrors Directory_GetFiles with its own cache, including the retry on a cached null and
        /// the in-place sort.
        /// </summary>
        public override NPath[] Directory_GetDirectories(NPath path, string filter, SearchOption searchOptions)
        {
            var key = (path, filter, searchOptions);
            if (_directoryGetDirectoriesCache.TryGetValue(key, out var directories) && directories != null)
                return directories;

            try
            {
                directories = base.Directory_GetDirectories(path, filter, searchOptions);
            }
            finally
            {
                _directoryGetDirectoriesCache[key] = directories;
            }

            Array.Sort(directories);
            return directories;
        }

        public override byte[] File_ReadAllBytes(NPath path)
        {
            // Content reads go to their own list, apart from stat-style queries, so the two can be
            // registered as different kinds of graph influence.
            _filesWhoseContentsWereRead.Add(path);
            return base.File_ReadAllBytes(path);
        }

        public override string[] File_ReadAllLines(NPath path)
        {
            _filesWhoseContentsWereRead.Add(path);
            return base.File_ReadAllLines(path);
        }

        public override string File_ReadAllText(NPath path)
        {
            _filesWhoseContentsWereRead.Add(path);
            return base.File_ReadAllText(path);
        }

        public override bool File_Exists(NPath path)
        {
            // Existence, size, timestamp, attribute and symlink queries all land in the stat list
            // rather than the read list.
            _pathsThatWereStatted.Add(path);
            return base.File_Exists(path);
        }
        
        public override bool Directory_Exists(NPath path)
        {
            _pathsThatWereStatted.Add(path);
            return base.Directory_Exists(path);
        }


        public override long File_GetSize(NPath path)
        {
            _pathsThatWereStatted.Add(path);
            return base.File_GetSize(path);
        }

        public override DateTime File_GetLastWriteTimeUtc(NPath path)
        {
            _pathsThatWereStatted.Add(path);
            return base.File_GetLastWriteTimeUtc(path);
        }

        public override FileAttributes File_GetAttributes(NPath path)
        {
            _pathsThatWereStatted.Add(path);
            return base.File_GetAttributes(path);
        }

        public override bool IsSymbolicLink(NPath path)
        {
            _pathsThatWereStatted.Add(path);
            return base.IsSymbolicLink(path);
        }

        private static void ThrowReadOnlyFileSystem(NPath path = null)
        {
            // Uses the path when one is given; otherwise the message reads "write to the
            // filesystem".
            throw new InvalidOperationException(ExceptionMessageFor(path));
        }

        private static void ThrowReadOnlyFileSystem_ForFileWrite(NPath path = null)
        {
            throw new InvalidOperationException(ExceptionMessageFor(path) + ". Instead of writing a file directy in the buildprogram, you can use Backend.Current.AddWriteTextAction() to add a node to the buildgraph that will write a textfile.");
        }

        private static string ExceptionMessageFor(NPath path)
        {
            // For a.txt the message starts "You're attempting to write a.txt while executing bee
            // buildcode". For null it starts "You're attempting to write to the filesystem".
            return $"You're attempting to write {path ?? (NPath) "to the filesystem"} while executing bee buildcode. This is not allowed. Buildcode should never modify the filesystem, only observe it.";
        }

        public override void File_Delete(NPath path)
        {
            // Every mutating override uses this guard: with no active token, the throw comes
            // before the base call, so nothing reaches the disk. This override passes no path to
            // the message.
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem();
            base.File_Delete(path);
        }

        public override void Directory_Delete(NPath path, bool b)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(path);
            base.Directory_Delete(path, b);
        }

        public override void Directory_Move(NPath path, NPath destPath)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(path);
            base.Directory_Move(path, destPath);
        }

        public override void CreateSymbolicLink(NPath fromPath, NPath targetPath, bool targetIsFile)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(fromPath);
            base.CreateSymbolicLink(fromPath, targetPath, targetIsFile);
        }

        public override void File_WriteAllBytes(NPath path, byte[] bytes)
        {
            // File content writes use the longer message, which names
            // Backend.Current.AddWriteTextAction as the way to produce the file instead.
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem_ForFileWrite(path);
            base.File_WriteAllBytes(path, bytes);
        }

        public override void File_WriteAllLines(NPath path, string[] contents)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem_ForFileWrite(path);
            base.File_WriteAllLines(path, contents);
        }

        public override void File_WriteAllText(NPath path, string contents)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem_ForFileWrite(path);
            base.File_WriteAllText(path, contents);
        }

        public override void File_SetAttributes(NPath path, FileAttributes value)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(path);
            base.File_SetAttributes(path, value);
        }
        

        public override void File_SetLastWriteTimeUtc(NPath path, DateTime lastWriteTimeUtc)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(path);
            base.File_SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }
        
        public override void Directory_CreateDirectory(NPath path)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(path);
            base.Directory_CreateDirectory(path);
        }
        
        public override void File_Move(NPath path, NPath destinationPath)
        {
            // Move and copy name the destination in the message, not the source.
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(destinationPath);
            base.File_Move(path, destinationPath);
        }

        public override void File_Copy(NPath path, NPath destinationPath, bool overWrite)
        {
            if (_currentTemporarilyAllowWritesToken == null)
                ThrowReadOnlyFileSystem(destinationPath);
            base.File_Copy(path, destinationPath, overWrite);
        }

        

        public IDisposable TemporarilyAllowFileSystemWritesForLegacyCode()
        {
            // Throws ArgumentException if a token is already active, so allowances cannot nest.
            // Writes stay allowed until the returned token is disposed.
            if (_currentTemporarilyAllowWritesToken != null)
                throw new ArgumentException("temporary writes alread allowed");
            var temporarilyAllowWritesToken = new TemporarilyAllowWritesToken
            {
                _buildProgramFileSystem = this
            };
            _currentTemporarilyAllowWritesToken = temporarilyAllowWritesToken;
            return temporarilyAllowWritesToken;
        }
    }
}
