/*
 * Holds one TikTok Shop order for admin display, joining the marketplace-side data with the local
 * store order it maps to. The marketplace side covers the TikTok order id, status, fulfillment and
 * shipping type, ship-by, create, paid and update times, and the buyer cancel request. The store
 * side covers OrderId, the custom order number and the store name. Import and tracking state each
 * appear as a numeric id paired with a display string. Only properties marked with
 * NopResourceDisplayName get localized labels, so SellerCenterUrl, ShippingType and
 * NextTrackingAttemptOn carry data without one.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;


/// <summary>
/// BaseNopEntityModel supplies this record's own Id; OrderId separately points at the store order.
/// </summary>
public record TikTokShopOrderModel : BaseNopEntityModel
{
    /// <summary>
    /// Key of the account, while AccountName holds the text that is shown.
    /// </summary>
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Account")]
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokOrderId")]
    public string TikTokOrderId { get; set; }

    public string SellerCenterUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.OrderId")]
    public int OrderId { get; set; }

    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Store")]
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokStatus")]
    public string TikTokStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.FulfillmentType")]
    public string FulfillmentType { get; set; }
    public string ShippingType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ShipBy")]
    public DateTime? ShipBy { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.BuyerRequestCancel")]
    public bool BuyerRequestCancel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CreateTime")]
    public DateTime? CreateTime { get; set; }

    /// <summary>
    /// Numeric import state beside its text form in ImportStatus; both are plain setters, so
    /// nothing here keeps them consistent, and the same holds for TrackingStatusId and
    /// TrackingStatus.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    public int TrackingStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TrackingStatus")]
    public string TrackingStatus { get; set; }
    public DateTime? NextTrackingAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CancellationStatus")]
    public string CancellationStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Unlike the nullable TikTok-side timestamps, this always holds a value, DateTime.MinValue if
    /// never assigned.
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.OrderStatus")]
    public string OrderStatus { get; set; }

    /// <summary>
    /// The DateTime UIHint picks the DateTime template for PaidTime and UpdateTime only; CreateTime
    /// and ShipBy carry no hint.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.PaidTime")]
    [UIHint("DateTime")]
    public DateTime? PaidTime { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.UpdateTime")]
    [UIHint("DateTime")]
    public DateTime? UpdateTime { get; set; }
}
