/*
 * Adapts the bool-returning HttpExchange<bool> for exchanges with no result: the optional response
 * callback is wrapped in a lambda that awaits it, if one is given, and then returns false.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bee.Stevedore.Program
{
    public class HttpExchange : HttpExchange<bool>
    {
        public HttpExchange(
            StevedoreConfig.BaseHttpConfig config,
            string userAgent,
            HttpRequestMessage request,
            HttpCompletionOption completionOption,
            Func<HttpResponseMessage, CancellationToken, Task>? asyncAction = null
        ) : base(
            config,
            userAgent,
            request,
            completionOption,
            async (HttpResponseMessage resp, CancellationToken cts) =>
            {
                // With no callback the response is not touched and the lambda only yields false.
                if (asyncAction != null)
                    await asyncAction(resp, cts);
                return false;
            }
        )
        {
        }
    }
}
