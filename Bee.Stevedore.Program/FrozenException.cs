/*
 * An InvalidOperationException subtype that adds no state beyond its message.
 */
using System;

namespace Bee.Stevedore.Program
{
    public class FrozenException : InvalidOperationException
    {
        public FrozenException(string message) : base(message)
        { }
    }
}
