using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents what a product is prepared from: the account, the store product, its listing rows and the category data
/// </summary>
public class TikTokShopProductContext
{
    public TikTokShopAccount Account { get; set; }
    public TikTokShopRegionInfo Region { get; set; }
    public Store Store { get; set; }
    public Product Product { get; set; }
    public bool IsParent { get; set; }
    public bool IsEdit { get; set; }
    public IList<(TikTokShopListing listing, ProductAttributeCombination combination)> SkuRows { get; set; }
    public string CategoryId { get; set; }
    public IList<CategoryAttribute> CategoryAttributes { get; set; }
    public CategoryRulesData Rules { get; set; }
    public List<ImageRef> Images { get; set; }
    public string BrandId { get; set; }
}
