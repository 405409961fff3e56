using System;

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Main base class for exception types that are intended to be presented to end users.
    /// </summary>
    public class HumaneException : Exception
    {
        /// <summary>
        /// When populated by the user of this exception type, an <see cref="ToAnonymousString" /> method will output the name of the exception type, an opening '[', the string in this field, and the closing ']'.
        /// This allows error reporting to include such details, even if the exception message and callstack have been excluded.
        /// </summary>
        public string? Tag { get; set; }

        public HumaneException(string message, Exception? inner = null) : base(message, inner){}

        /// <summary>
        /// Only the type name and Tag are included, never Message or the stack trace, so the result
        /// stays free of user data.
        /// </summary>
        public string ToAnonymousString()
        {
            if (Tag != null)
            {
                return GetType().Name + "[" + Tag + "]";
            }

            return GetType().Name;
        }
    }
}
