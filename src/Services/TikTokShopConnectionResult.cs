namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents the result of an authorization or a connection test
/// </summary>
public class TikTokShopConnectionResult
{
    public string Error { get; set; }
    public string ShopName { get; set; }
    public string Region { get; set; }
    public DateTime? RefreshTokenExpiresOnUtc { get; set; }
    public IList<string> Warnings { get; set; } = new List<string>();
}
