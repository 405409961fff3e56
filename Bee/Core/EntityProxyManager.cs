/*
 * Keeps one IEntityProxy per type in a process-wide singleton and creates an EntityProxy the first
 * time a type is requested, so each type's reflection work is reused across callers.
 */
using System;
using System.Collections.Concurrent;
using Bee.Util;

namespace Bee.Core
{
    /// <summary>
    /// Entity代理管理器，相当于Entity类型的简明容器。
    /// 避免业务代码直接使用Reflector或其他反射工具访问Entity。
    /// </summary>
    public sealed class EntityProxyManager
    {
        readonly ConcurrentDictionary<Type, IEntityProxy> _contexts = new ConcurrentDictionary<Type, IEntityProxy>();
        readonly ConcurrentDictionary<string, Type> _typeCache = new ConcurrentDictionary<string, Type>();

        public IEntityProxy GetEntityProxyFromType(Type entityType)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one proxy is
            // stored and every caller gets that stored instance.
            return this._contexts.GetOrAdd(entityType, type => new EntityProxy(type));
        }
        
        static public EntityProxyManager Instance { get; } = new EntityProxyManager();
    }
}
