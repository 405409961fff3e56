/*
 * Reports each file read and file stat done through NPath to the backend as graph-influencing,
 * until Dispose releases both callback handles.
 */
using System;
using NiceIO;

namespace Bee.Core
{
    public class AutoAddNPathReadContentsAsGraphInfluencing : IDisposable
    {
        private readonly Backend _backend;
        private readonly IDisposable _readContentCallback;
        private readonly IDisposable _statCallback;

        public AutoAddNPathReadContentsAsGraphInfluencing(Backend backend)
        {
            _backend = backend;
            // Each path is wrapped in a one-element array, since the register methods take arrays.
            _readContentCallback = NPath.WithReadContentsCallback(path => _backend.RegisterFileInfluencingGraph(new[] {path}));
            _statCallback = NPath.WithStatCallback(path => _backend.RegisterStatInfluencingGraph(new[] {path}));
        }

        public void Dispose()
        {
            _readContentCallback.Dispose();
            _statCallback?.Dispose();
        }
    }
}
