using System;

namespace Bee.Stevedore.Program
{
    /// <summary>
    /// Base class for exception that are thrown from code that sends HTTP requests.
    /// </summary>
    public class HttpExchangeException : Exception
    {
        /// <summary>
        /// Optional exception judged most useful to show the user, kept apart from the inner
        /// exception chain.
        /// </summary>
        public Exception? BestExplanation { get; }

        public HttpExchangeException(string message, Exception? inner = null, Exception? bestExplanation = null) : base(message, inner)
        {
            BestExplanation = bestExplanation;
        }
    }
}
