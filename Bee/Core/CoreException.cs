/*
 * Exception that keeps the underlying failure as its inner exception.
 */
using System;

namespace Bee.Core
{
    public class CoreException : Exception
    {
        public CoreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
