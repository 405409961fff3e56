/*
 * Wraps one MethodInfo for its name and attributes; EntityProxy.GetMethodList makes one per public
 * method, and action lookup matches names against them.
 */
using System;
using System.Reflection;

namespace Bee.Core
{
    public class MethodSchema
    {
        public readonly MethodInfo MethodInfo;

        public MethodSchema(MethodInfo methodInfo)
        {
            this.MethodInfo = methodInfo;
        }

        public string Name => this.MethodInfo.Name;

        public T GetCustomAttribute<T>() where T : Attribute => this.MethodInfo.GetCustomAttribute<T>();
    }
}
