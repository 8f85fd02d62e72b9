// Stand-in for nopCommerce's admin menu, its event, the admin widget zones and the HttpClient proxy hook
// (Nop.Web.Framework.Menu, .Events, .Infrastructure, .Infrastructure.Extensions): only what the plug-in calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Menu
{
    /// <summary>A node of the admin menu.</summary>
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; }
        public IList<string> PermissionNames { get; set; } = new List<string>();
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();

        private static bool IsNamed(AdminMenuItem item, string systemName)
            => string.Equals(item?.SystemName, systemName, StringComparison.OrdinalIgnoreCase);

        /// <summary>The first node of this tree (this one included, depth first) with the system name, or null.</summary>
        public AdminMenuItem GetItemBySystemName(string systemName)
        {
            if (IsNamed(this, systemName))
                return this;

            return ChildNodes?.Select(child => child.GetItemBySystemName(systemName)).FirstOrDefault(item => item != null);
        }

        /// <summary>Inserts the item after the node named itemSystemName, wherever it is in this tree; appends it to this node's children when there is none.</summary>
        public void InsertAfter(string itemSystemName, AdminMenuItem newMenuItem)
        {
            if (!TryInsertAfter(itemSystemName, newMenuItem))
                (ChildNodes ??= new List<AdminMenuItem>()).Add(newMenuItem);
        }

        private bool TryInsertAfter(string itemSystemName, AdminMenuItem newMenuItem)
        {
            if (ChildNodes == null)
                return false;

            for (var i = 0; i < ChildNodes.Count; i++)
            {
                if (!IsNamed(ChildNodes[i], itemSystemName))
                    continue;

                ChildNodes.Insert(i + 1, newMenuItem);
                return true;
            }

            return ChildNodes.Any(child => child.TryInsertAfter(itemSystemName, newMenuItem));
        }
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>Published after the admin menu is built, so plug-ins can add their nodes.</summary>
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
        {
            RootMenuItem = rootMenuItem;
        }

        public AdminMenuItem RootMenuItem { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>Names of the admin pages' widget zones.</summary>
    public static class AdminWidgetZones
    {
        public const string OrderDetailsBlock = "admin_order_details_block";
        public const string ProductDetailsBlock = "admin_product_details_block";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>Would route the client through the store's proxy; no proxy is configured here, so the builder is returned as is.</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) => httpClientBuilder;
    }
}
