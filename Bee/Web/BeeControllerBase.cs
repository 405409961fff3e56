namespace Bee.Web
{
    /// <summary>
    /// Base of every controller that the site routes to.
    /// </summary>
    public abstract class BeeControllerBase
    {
        /// <summary>
        /// The name the controller is routed under, set when a request creates it.
        /// </summary>
        public string ControllerName { get; internal set; }
    }
}
