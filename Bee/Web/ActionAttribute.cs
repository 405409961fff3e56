using System;

namespace Bee.Web
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        /// <summary>
        /// Marks the action that runs when a request names no action.
        /// </summary>
        public bool DefaultFlag { get; set; }
    }
}
