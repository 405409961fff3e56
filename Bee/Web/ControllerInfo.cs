/*
 * Holds what routing needs about one controller type: its name and lower-cased name, whether it
 * carries DefaultControllerAttribute, and which action is the default. The constructor reads this
 * metadata once through the shared EntityProxyManager. Later calls reuse that cached proxy to
 * create controller instances and invoke actions by name.
 */
using System;
using System.Web;
using Bee.Util;
using Bee.Strings;

namespace Bee.Web
{
    using Bee.Core;

    internal class ControllerInfo
    {
        public readonly string Name;
        public readonly string LowerName;

        public readonly Type ControllerType;

        public readonly string DefaultAction;
        public readonly bool IsDefaultController;

        public ControllerInfo(Type controllerType)
        {
            try
            {
                this.ControllerType = controllerType;
                this.Name = this.GetControllerName();
                this.LowerName = this.Name.ToLower();

                IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(controllerType);
                this.IsDefaultController = entityProxy.GetCustomAttribute<DefaultControllerAttribute>() != null;

                //查找默认Action
                this.DefaultAction = "Index";
                // DefaultAction stays "Index" unless a method has an ActionAttribute with
                // DefaultFlag set; the first such method in GetMethodList order wins and the loop
                // stops.
                ActionAttribute actionAttribute;
                foreach (MethodSchema m in entityProxy.GetMethodList())
                {
                    actionAttribute = m.GetCustomAttribute<ActionAttribute>();
                    if (actionAttribute != null)
                    {
                        if (actionAttribute.DefaultFlag)
                        {
                            this.DefaultAction = m.Name;
                            break;
                        }
                    }
                }
                // The instance is discarded; if construction throws, the catch below wraps the
                // error in a CoreException that names the type, so the failure surfaces while this
                // info is built.
                entityProxy.CreateInstance();
            }
            catch (Exception ex) { throw new CoreException(StringUtil.FormatWith("type:{0}", controllerType), ex); }
        }
        internal object CreateController()
        {
            IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(this.ControllerType);
            return entityProxy.CreateInstance();
        }
        /// <summary>
        /// Dispatch is left to the proxy, which receives actionName and dataAdapter unchanged.
        /// </summary>
        internal object Invoke(BeeControllerBase controller, string actionName, BeeDataAdapter dataAdapter)
        {
            IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(this.ControllerType);
            return entityProxy.Invoke(controller, actionName, dataAdapter);
        }
        private string GetControllerName()
        {
            string typeName = this.ControllerType.Name;
            // A name ending with the value returned by StringDecoder.Decode loses its last ten
            // characters; any other name is used as it is.
            if (typeName.EndsWith(StringDecoder.Decode("QwBvAG4AdAByAG8AbABsAGUAcgA=")))
                { return typeName.Substring(0, typeName.Length - 10); } else return typeName;
        }

    }
}
