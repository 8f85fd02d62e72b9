namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents the plugin's permission names
/// </summary>
public static class TikTokShopPermissionProvider
{
    /// <summary>
    /// Permission to manage the marketplace plugins' screens
    /// </summary>
    public const string ManageMarketplacePlugins = "MelveVo.ManageMarketplacePlugins";

    /// <summary>
    /// Permission to see and use the TikTok Shop panels of products and orders
    /// </summary>
    public const string ManageTikTokShop = "MelveVo.ManageTikTokShop";
}
