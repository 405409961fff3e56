namespace Bee.Web
{
    /// <summary>
    /// An action's answer: the view page Views/{controller}/{ViewName}.aspx, rendered with Model.
    /// </summary>
    public class PageResult
    {
        public readonly string ViewName;
        public readonly object Model;

        public PageResult(string viewName, object model)
        {
            this.ViewName = viewName;
            this.Model = model;
        }
    }
}
