// Stand-in for nopCommerce's base controllers, view component and form-button selectors (Nop.Web.Framework.Controllers,
// Nop.Web.Framework.Components, Nop.Web.Areas.Admin.Controllers): only what the plug-in calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Base class of the store's controllers.</summary>
    public abstract class BaseController : Controller
    {
    }

    /// <summary>Base class of a plug-in's controllers.</summary>
    public abstract class BasePluginController : BaseController
    {
    }

    internal static class FormKeys
    {
        /// <summary>Whether the request is a form post that carries a field with one of the names.</summary>
        public static bool Contains(HttpRequest request, IEnumerable<string> names)
            => request.HasFormContentType && names.Any(name => request.Form.ContainsKey(name));
    }

    /// <summary>The action is chosen only when the posted form carries one of the named submit buttons.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
            => FormKeys.Contains(routeContext.HttpContext.Request, _submitButtonNames);
    }

    /// <summary>Sets the named bool action parameter to whether the posted form carries the named button.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            context.ActionArguments[_actionParameterName] = FormKeys.Contains(context.HttpContext.Request, [_formKeyName]);
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base class of the admin area's controllers. Sign-in is not rebuilt: no authentication here.</summary>
    [Area("Admin")]
    public abstract class BaseAdminController : BasePluginController
    {
    }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>Base class of the store's view components.</summary>
    public abstract class NopViewComponent : ViewComponent
    {
    }
}
