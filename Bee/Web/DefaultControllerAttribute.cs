using System;

namespace Bee.Web
{
    /// <summary>
    /// Marks the controller that answers the site's root path.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultControllerAttribute : Attribute
    {
    }
}
