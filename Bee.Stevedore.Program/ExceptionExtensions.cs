/*
 * Extension predicates that classify exceptions from file operations, so callers can tell a
 * missing path or general filesystem failure from one specific HResult.
 */
using System.IO;
using System;

namespace Bee.Stevedore.Program
{
    public static class ExceptionExtensions
    {
        public static bool IsCannotCreateNewBecauseFileExistsError(this IOException e)
        {
            // Matches on HResult alone, so any IOException subclass carrying this code qualifies.
            return e.HResult == unchecked((int)0x80070050);
        }
        
        public static bool IsFileSystemError(this SystemException e)
        {
            return e is IOException || e is UnauthorizedAccessException || e is NotSupportedException;
        }
        
        public static bool IsNotFoundError(this IOException e)
        {
            return e is FileNotFoundException || e is DirectoryNotFoundException || e is DriveNotFoundException;
        }
    }
}
