/*
 * Carries read-only display data for one marketplace order on the admin order page. It covers the
 * account, marketplace ids and status, fulfilment and tracking state, cancellation, last error and
 * the order's lines as OrderPanelItemModel records. Properties marked with NopResourceDisplayName
 * take their captions from locale resource keys. Unmarked ones such as RegionName,
 * SellerCenterUrl, ShippingType and CancelId get no localized caption. Several states come as a
 * numeric Id paired with display text.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>Read-only model for the Order info tab extension.</summary>
public record OrderPanelModel : BaseNopEntityModel
{
    /// <summary>
    /// This is separate from the Id that BaseNopEntityModel already supplies, and the two are set
    /// independently.
    /// </summary>
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Account")]
    public string AccountName { get; set; }

    public string RegionName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokOrderId")]
    public string TikTokOrderId { get; set; }

    public string SellerCenterUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokStatus")]
    public string TikTokStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.FulfillmentType")]
    public string FulfillmentType { get; set; }

    public string ShippingType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Buyer")]
    public string BuyerUserId { get; set; }

    /// <summary>
    /// Nullable, so an order without a ship-by date leaves this empty instead of showing
    /// DateTime.MinValue.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ShipBy")]
    public DateTime? ShipBy { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.BuyerRequestCancel")]
    public bool BuyerRequestCancel { get; set; }

    /// <summary>
    /// This numeric code sits beside its ImportStatus text so code can test the state while the
    /// view shows the string, and nothing here keeps the two in step.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// This pairs with TrackingStatus in the same way as ImportStatusId with ImportStatus.
    /// </summary>
    public int TrackingStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TrackingStatus")]
    public string TrackingStatus { get; set; }

    public DateTime? NextTrackingAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CancellationStatus")]
    public string CancellationStatus { get; set; }

    public string CancelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.LastError")]
    public string LastError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CreateTime")]
    public DateTime? CreateTime { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Starts as an empty list, so an order with no lines renders an empty table instead of hitting
    /// a null reference.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Items")]
    public IList<OrderPanelItemModel> Items { get; set; } = new List<OrderPanelItemModel>();

    public bool CanSendTracking { get; set; }

    public int LogCount { get; set; }
}
