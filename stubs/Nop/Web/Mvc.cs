// Stand-in for nopCommerce's MVC attributes (Nop.Web.Framework.Mvc.Filters, Nop.Web.Framework.Mvc.ModelBinding):
// the permission check and the localized display name. Only what the plug-in calls.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Lets the request through only when IPermissionService grants the permission; otherwise answers 403,
    /// with a JSON body {error} for AJAX requests and plain text for the others.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public const string AccessDeniedMessage = "You do not have permission to perform the selected operation.";

        public CheckPermissionAttribute(string permission)
        {
            Permission = permission;
        }

        public string Permission { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (await permissionService.AuthorizeAsync(Permission))
                return;

            var request = context.HttpContext.Request;
            var isAjax = request.Headers.XRequestedWith == "XMLHttpRequest" || request.Headers.Accept.ToString().Contains("application/json");
            context.Result = isAjax
                ? new JsonResult(new { error = AccessDeniedMessage }) { StatusCode = StatusCodes.Status403Forbidden }
                : new ContentResult { Content = AccessDeniedMessage, ContentType = "text/plain; charset=utf-8", StatusCode = StatusCodes.Status403Forbidden };
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources (the key itself when the resource is missing).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName
            => EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    /// <summary>Marks a string property whose bound value is kept as entered (not trimmed).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}
