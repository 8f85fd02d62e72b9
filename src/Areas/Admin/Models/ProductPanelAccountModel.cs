/*
 * Carries one account's part of the product-page panel: the account and shop, the connection flag,
 * and the product's category override and mapped category for that account. It also holds any
 * ineligibility reason and the product's listings, an empty list until filled.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Represents one account's block of the product panel
/// </summary>
public record ProductPanelAccountModel : BaseNopModel
{
    public int AccountId { get; set; }
    public string AccountName { get; set; }
    public string ShopName { get; set; }
    public bool IsConnected { get; set; }
    public string CategoryOverride { get; set; }
    public string MappedCategoryId { get; set; }
    public string MappedCategoryName { get; set; }
    public string IneligibilityReason { get; set; }
    public IList<ListingModel> Listings { get; set; } = new List<ListingModel>();
}
