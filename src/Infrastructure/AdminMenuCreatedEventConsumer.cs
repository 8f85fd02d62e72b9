using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Infrastructure;

/// <summary>
/// Represents the event consumer that handles the admin menu creation
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
  #region Fields

  private readonly ILocalizationService _localizationService;
  private readonly IPermissionService _permissionService;

  #endregion

  #region Ctor

  /// <summary>
  /// Ctor
  /// </summary>
  /// <param name="localizationService">Localization service</param>
  /// <param name="permissionService">Permission service</param>
  public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
      IPermissionService permissionService)
  {
    _localizationService = localizationService;
    _permissionService = permissionService;
  }

  #endregion

  #region Methods

  /// <summary>
  /// Handle create admin menu event
  /// </summary>
  /// <param name="eventMessage">Admin menu created event</param>
  /// <returns>A task that represents the asynchronous operation</returns>
  public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
  {
    if (eventMessage.RootMenuItem is null)
      return;

    //Is the user permitted to use this plugin
    if (!await _permissionService.AuthorizeAsync(TikTokShopPermissionProvider.ManageMarketplacePlugins))
      return;

    //Add a TikTok Shop admin setting menu item after the category maps of the TikTok Shop plugin node
    var rootMenuItem = eventMessage.RootMenuItem;
    var tikTokShopPluginMenuItem = rootMenuItem.GetItemBySystemName("MelveVo.Plugin.Misc.TikTokShopPlugin");

    if (tikTokShopPluginMenuItem is not null)
    {
      var menuItem = new AdminMenuItem
      {
        Title = await _localizationService.GetResourceAsync(TikTokShopDefaults.ResourcePrefix + "TikTokShopPlugin"),
        Url = $"Admin/TikTokShop/Account",
        Visible = true,
        SystemName = TikTokShopDefaults.SystemName + ".AccountSettings",
        IconClass = "far fa-circle",
        PermissionNames = [TikTokShopPermissionProvider.ManageMarketplacePlugins]
      };
      tikTokShopPluginMenuItem.InsertAfter("CategoryMaps", menuItem);
    }

    //Create company if non-existent
    var companyNode = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "NS Marketplace Plugins");

    if (companyNode is null)
    {
      companyNode = new AdminMenuItem
      {
        Visible = true,
        SystemName = "NS Marketplace Plugins",
        Title = "NS Marketplace Plugins",
        IconClass = "fab fa-cc-amazon-pay"
      };
      rootMenuItem.ChildNodes.Add(companyNode);
    }

    var pluginMenuItem = new AdminMenuItem
    {
      Title = await _localizationService.GetResourceAsync(TikTokShopDefaults.ResourcePrefix + "MenuTitle"),
      Visible = true,
      SystemName = TikTokShopDefaults.SystemName,
      IconClass = "far fa-circle"
    };
    companyNode.ChildNodes.Add(pluginMenuItem);
    companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Account.List", "Admin/TikTokShopAccount/List", "Accounts"));
    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Listing.List", "Admin/TikTokShopListing/List", "Listings"));
    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Order.List", "Admin/TikTokShopOrder/List", "Orders"));
    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("CategoryMap.List", "Admin/TikTokShopCategoryMap/List", "CategoryMaps"));
    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Image.List", "Admin/TikTokShopImage/List", "Images"));
    pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Log.List", "Admin/TikTokShopLog/List", "Logs"));
  }

  /// <summary>
  /// Create admin menu item
  /// </summary>
  /// <param name="resourceName">Locale resource name</param>
  /// <param name="url">Page URI</param>
  /// <param name="systemName">System name</param>
  /// <returns>Page Item</returns>
  private async Task<AdminMenuItem> CreateMenuItemAsync(string resourceName, string url, string systemName)
  {
    return new AdminMenuItem
    {
      Title = await _localizationService.GetResourceAsync(TikTokShopDefaults.ResourcePrefix + resourceName),
      Url = url,
      Visible = true,
      SystemName = TikTokShopDefaults.SystemName + ".Manage." + systemName,
      IconClass = "far fa-dot-circle"
    };
  }

  #endregion
}
