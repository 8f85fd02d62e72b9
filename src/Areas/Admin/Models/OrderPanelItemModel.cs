/*
 * Describes one marketplace order line in the order panel: its seller and marketplace SKU and
 * product ids, its package and statuses, and flags for plugin shipment and cancellation.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>One order_item row inside the order info panel.</summary>
public record OrderPanelItemModel : BaseNopModel
{
    public string LineItemId { get; set; }
    public string SellerSku { get; set; }
    public string TikTokSkuId { get; set; }
    public string TikTokProductId { get; set; }
    public string ProductUrl { get; set; }
    public string PackageId { get; set; }
    public string PackageStatus { get; set; }
    public string DisplayStatus { get; set; }
    public bool ShippedByPlugin { get; set; }
    public bool Cancelled { get; set; }
}
