// Stand-in for nopCommerce's web framework (Nop.Web.Framework, Nop.Web.Areas.Admin): only what the plug-in calls.
using Microsoft.AspNetCore.Routing;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>Registers a plug-in's routes.</summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>Published while the admin home collects its system warnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }
}
