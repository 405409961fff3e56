/*
 * Exception for HTTP status failures, shown to users through HumaneException.
 */
using System.Net.Http;

namespace Bee.Stevedore.Program
{
    public class HttpStatusException : HumaneException
    {
        public int StatusCode { get; }

        public HttpStatusException(string message) : base(message) {}
    }
}
