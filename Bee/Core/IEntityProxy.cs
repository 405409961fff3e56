using System;
using System.Collections.Generic;

namespace Bee.Core
{
    /// <summary>
    /// Reaches one type's attributes, methods, properties and instances, so callers need no reflection.
    /// </summary>
    public interface IEntityProxy
    {
        T GetCustomAttribute<T>() where T : Attribute;
        List<MethodSchema> GetMethodList();
        object CreateInstance();
        void SetPropertyValue(object obj, string propName, object val);
        object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter);
    }
}
