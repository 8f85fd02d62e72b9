/*
 * Registers two plugin routes. The first maps the admin configuration page at a fixed path to the
 * TikTokShop controller in the Admin area. The second maps TikTokShopDefaults.AuthCallbackPath to
 * the Callback action of TikTokShopAuth.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Infrastructure
{
  /// <summary>
  /// Represents plugin route provider
  /// </summary>
  public class RouteProvider : IRouteProvider
  {
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
      endpointRouteBuilder.MapControllerRoute(
          TikTokShopDefaults.ConfigurationRouteName,
          "Admin/TikTokShop/Configuration",
          new { controller = "TikTokShop", action = "Configuration", area = "Admin" });

      // This route sets no area, unlike the configuration route above.
      endpointRouteBuilder.MapControllerRoute(
          TikTokShopDefaults.AuthCallbackRouteName,
          TikTokShopDefaults.AuthCallbackPath,
          new { controller = "TikTokShopAuth", action = "Callback" });
    }

    public int Priority => 0;
  }
}
