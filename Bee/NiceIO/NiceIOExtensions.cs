using System;
using System.Runtime.InteropServices;
using Bee.Tools;

namespace NiceIO
{
    public static class NiceIOExtensions
    {
        // Need to use this function because .NET's FileSystemInfo.ResolveLinkTarget doesn't actually
        // resolve symlinks of any kind https://github.com/dotnet/runtime/issues/30740
        [DllImport("libc", EntryPoint = "realpath")]
        static extern IntPtr realpath(
            [In][MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            [Out] byte[] buf);

        public static NPath MakeAbsoluteAndResolveSymlinks(this NPath path)
        {
            path = path.MakeAbsolute();
            // Windows skips the libc call entirely and gets only the absolute path.
            if (HostPlatform.IsWindows)
                return path;

            var buffer = new byte[4096]; // libc doesn't have a bounded realpath, so this is PATH_MAX https://pubs.opengroup.org/onlinepubs/007908799/xsh/limits.h.html#tag_13_23_03_05
            // A zero return means realpath failed, for example when the path does not exist, so
            // the absolute but unresolved path is returned instead of throwing.
            if (realpath(path.ToString(), buffer) == IntPtr.Zero)
                return path;
            // The result ends at the first zero byte, where realpath terminates the string it
            // writes into the buffer; bytes after it are unused.
            return System.Text.Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }

        /// <summary>
        /// Returns all subdirectories or the empty array if the directory doesn't exist
        /// </summary>
        public static NPath[] DirectoriesIfExists(this NPath directory, string pattern = "*", bool recurse = false)
        {
            try
            {
                return directory.Directories(pattern, recurse);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // Only a missing directory is mapped to an empty array; other IO errors still
                // propagate to the caller.
                return Array.Empty<NPath>();
            }
        }

        /// <summary>
        /// Returns files or the empty array if the directory doesn't exist
        /// </summary>
        public static NPath[] FilesIfExists(this NPath directory, string pattern = "*", bool recurse = false)
        {
            try
            {
                return directory.Files(pattern, recurse);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // Same rule as DirectoriesIfExists: only DirectoryNotFoundException becomes an
                // empty array.
                return Array.Empty<NPath>();
            }
        }
    }
}
