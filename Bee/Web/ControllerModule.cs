/*
 * Routes each request after the cache step: the path's first segment picks a controller from a
 * dictionary built once from the site's assemblies, and the request is remapped to a
 * ControllerHandler for the second segment or the controller's default action. The handler checks
 * that the action exists, gathers query and form values into one BeeDataAdapter, creates the
 * controller and invokes the action through ControllerInfo. A PageResult is then rendered by
 * executing its view page, with the model passed in context.Items["Model"]. Paths that match no
 * controller are left to ASP.NET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using Bee.Core;

namespace Bee.Web
{
    /// <summary>
    /// Registered in the site's web.config: hands /{controller}/{action} to the controllers in the site's
    /// assemblies, and "/" to the [DefaultController]; every other path goes on to ASP.NET.
    /// </summary>
    public class ControllerModule : IHttpModule
    {
        /// <summary>
        /// Built on the first request, once for the application; Lazy's default mode lets one
        /// thread build it while others wait, and an exception from LoadControllers is cached and
        /// rethrown on every later request.
        /// </summary>
        private static readonly Lazy<Dictionary<string, ControllerInfo>> Controllers =
            new Lazy<Dictionary<string, ControllerInfo>>(LoadControllers);

        public void Init(HttpApplication application)
        {
            application.PostResolveRequestCache += (sender, e) =>
            {
                HttpContext context = application.Context;
                // "/SampleController/Echo/" gives ["SampleController", "Echo"]; "/" gives an empty
                // array, which means the root.
                string[] segments = context.Request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                ControllerInfo controllerInfo;
                // For the root the first controller flagged as default is taken; with none,
                // controllerInfo stays null and the request is not remapped.
                if (segments.Length == 0)
                    controllerInfo = Controllers.Value.Values.FirstOrDefault(c => c.IsDefaultController);
                else
                    Controllers.Value.TryGetValue(segments[0].ToLower(), out controllerInfo);
                if (controllerInfo != null)
                    context.RemapHandler(new ControllerHandler(controllerInfo, segments.Length > 1 ? segments[1] : controllerInfo.DefaultAction));
            };
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, ControllerInfo> LoadControllers()
        {
            Assembly bee = typeof(BeeControllerBase).Assembly;
            // Two controllers with the same LowerName make ToDictionary throw ArgumentException.
            return BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .Where(a => a == bee || a.GetReferencedAssemblies().Any(n => n.Name == bee.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BeeControllerBase)) && !t.IsAbstract)
                .Select(t => new ControllerInfo(t))
                .ToDictionary(c => c.LowerName);
        }
    }

    internal class ControllerHandler : IHttpHandler
    {
        private readonly ControllerInfo controllerInfo;
        private readonly string actionName;

        public ControllerHandler(ControllerInfo controllerInfo, string actionName)
        {
            this.controllerInfo = controllerInfo;
            this.actionName = actionName;
        }

        /// <summary>
        /// False makes ASP.NET use a new handler for each request, so the fields belong to one
        /// request.
        /// </summary>
        public bool IsReusable => false;

        /// <summary>
        /// An unknown action answers 404, an action that throws 500 with its message; a PageResult is
        /// rendered with its view, any other result leaves an empty 200.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(this.controllerInfo.ControllerType);
            // Matched against every public method name of the type in any casing;
            // EntityProxy.Invoke later picks among overloads of that name.
            if (!entityProxy.GetMethodList().Any(m => string.Equals(m.Name, this.actionName, StringComparison.OrdinalIgnoreCase)))
            {
                context.Response.StatusCode = 404;
                return;
            }
            BeeDataAdapter dataAdapter = new BeeDataAdapter();
            // Query values go in first and form values second, so a form field replaces a query
            // field of the same name in any casing. Nameless entries have a null key and are
            // skipped; a repeated key gives its values joined by commas.
            foreach (var values in new[] { context.Request.QueryString, context.Request.Form })
                foreach (string key in values.AllKeys.Where(k => k != null))
                    dataAdapter[key] = values[key];

            object result;
            try
            {
                // Creation sits inside the try, so a failing constructor also answers 500.
                BeeControllerBase controller = (BeeControllerBase)this.controllerInfo.CreateController();
                controller.ControllerName = this.controllerInfo.Name;
                result = this.controllerInfo.Invoke(controller, this.actionName, dataAdapter);
            }
            catch (Exception ex)
            {
                // Any failure in creation, binding or the action itself lands here, such as
                // FormatException when a value cannot be converted; the message is HTML-encoded
                // before it is written.
                context.Response.StatusCode = 500;
                context.Response.Write(HttpUtility.HtmlEncode(ex.Message));
                return;
            }
            // Any other result, including null from a void action, writes nothing and leaves
            // status 200.
            if (result is PageResult page)
            {
                context.Items["Model"] = page.Model;
                // Example: a Show action of controller Name "User" runs ~/Views/User/Show.aspx
                // inside this request, and the page reads its model from context.Items["Model"].
                context.Server.Execute("~/Views/" + this.controllerInfo.Name + "/" + page.ViewName + ".aspx");
            }
        }
    }
}
