namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents a shop the seller authorized, as cached for the account screen
/// </summary>
public class TikTokShopInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Region { get; set; }
    public string Code { get; set; }
    public string SellerType { get; set; }

    public string DisplayName => $"{Name} ({Region}, {Code})";
}
