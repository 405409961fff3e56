using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Bee.Util;

namespace Bee.Core
{
    /// <summary>
    /// Reflection-based proxy for any type, made by EntityProxyManager.
    /// </summary>
    public class EntityProxy : IEntityProxy
    {
        private readonly Type type;

        public EntityProxy(Type type)
        {
            this.type = type;
        }

        public T GetCustomAttribute<T>() where T : Attribute => this.type.GetCustomAttribute<T>();

        public List<MethodSchema> GetMethodList() => this.type.GetMethods().Select(m => new MethodSchema(m)).ToList();

        public object CreateInstance() => Activator.CreateInstance(this.type);

        /// <summary>
        /// Any casing of the name is accepted; an unknown name, null and DBNull leave the object unchanged.
        /// </summary>
        public void SetPropertyValue(object obj, string propName, object val)
        {
            PropertyInfo property = this.FindProperty(propName);
            if (property == null || !property.CanWrite || val == null || val == DBNull.Value) return;
            property.SetValue(obj, ConvertUtil.Convert(val, property.PropertyType));
        }

        /// <summary>
        /// Calls the public method of that name (any casing) whose parameters take the most of the data.
        /// A BeeDataAdapter parameter gets the whole data, a model parameter a new model filled from it,
        /// any other parameter the value of its name converted to its type.
        /// </summary>
        public object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
        {
            MethodInfo method = this.type.GetMethods()
                .Where(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.GetParameters().Count(p => dataAdapter.ContainsKey(p.Name)))
                .FirstOrDefault();
            if (method == null) throw new MissingMethodException(this.type.FullName, methodName);

            object[] args = method.GetParameters().Select(p => BindParameter(p, dataAdapter)).ToArray();
            try
            {
                return method.Invoke(obj, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static object BindParameter(ParameterInfo parameter, BeeDataAdapter dataAdapter)
        {
            Type parameterType = parameter.ParameterType;
            if (parameterType == typeof(BeeDataAdapter)) return dataAdapter;
            if (parameterType.IsClass && parameterType != typeof(string))
            {
                IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(parameterType);
                object model = entityProxy.CreateInstance();
                foreach (KeyValuePair<string, object> item in dataAdapter)
                    entityProxy.SetPropertyValue(model, item.Key, item.Value);
                return model;
            }
            dataAdapter.TryGetValue(parameter.Name, out object value);
            return ConvertUtil.Convert(value, parameterType);
        }

        private PropertyInfo FindProperty(string propName) =>
            this.type.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    }
}
