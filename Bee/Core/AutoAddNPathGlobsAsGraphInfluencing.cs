/*
 * Reports each NPath glob over an existing directory to the backend as graph-influencing, until
 * Dispose releases the callback handle.
 */
using System;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public class AutoAddNPathGlobsAsGraphInfluencing : IDisposable
    {
        private readonly Backend _backend;
        private readonly IDisposable _globbingCallback;

        public AutoAddNPathGlobsAsGraphInfluencing(Backend backend)
        {
            _backend = backend;
            // Lone "*" filters are dropped: for example, {"*", "*.cs"} becomes {"*.cs"}, and {"*"}
            // becomes empty.
            _globbingCallback = NPath.WithGlobbingCallback(globRequest => Register(globRequest.Path, globRequest.Filters.Where(f => f != "*").ToArray(), globRequest.Recurse));
        }

        void Register(NPath path, string[] filters, bool recurse)
        {
            if (!path.DirectoryExists())
                return;
            // An empty filter list is passed as null rather than as an empty array.
            _backend.RegisterGlobInfluencingGraph(path, filters.Length != 0 ? filters : null, recurse);
        }

        public void Dispose()
        {
            _globbingCallback.Dispose();
        }
    }
}
