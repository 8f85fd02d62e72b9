namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents a warehouse of the shop, as cached for the account screen
/// </summary>
public class TikTokShopWarehouseInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string EffectStatus { get; set; }
    public bool IsDefault { get; set; }

    public string DisplayName => $"{Name} ({Id}){(IsDefault ? " *" : string.Empty)}";
}
