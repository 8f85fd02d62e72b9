using MelveVo.Plugin.Marketplace.TikTokShop.Api;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents a product prepared for TikTok Shop: the request, its hash and the values sent per listing row
/// </summary>
public class TikTokShopProductData
{
    public CreateProductRequest Request { get; set; }
    public string Hash { get; set; }
    public string SkipReason { get; set; }
    public IDictionary<int, decimal> Prices { get; set; } = new Dictionary<int, decimal>();
    public IDictionary<int, int> Quantities { get; set; } = new Dictionary<int, int>();
    public IList<string> Errors { get; set; } = new List<string>();
    public IList<string> Warnings { get; set; } = new List<string>();
}
