namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents how products reach the listing queue
/// </summary>
public enum ListingMode
{
    Manual = 1,
    Automatic = 2
}
