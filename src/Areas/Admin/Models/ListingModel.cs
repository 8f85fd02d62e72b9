/*
 * Carries one TikTok listing to the admin views as a flat record. It links the store product and a
 * combination to TikTok product and SKU ids, and holds local and TikTok-side status, the last
 * price, quantity and error, and attempt counts and times. Id comes from BaseNopEntityModel.
 * Properties marked NopResourceDisplayName take their labels from localized resource keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// View model representing a TikTok listing in the admin area.
/// </summary>
public record ListingModel : BaseNopEntityModel
{
    #region Properties

    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Product")]
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int CombinationId { get; set; }
    public bool IsParent { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Type")]
    public string Type { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Sku")]
    public string Sku { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokProductId")]
    public string TikTokProductId { get; set; }
    public string TikTokProductUrl { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokSkuId")]
    public string TikTokSkuId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.CategoryId")]
    public string CategoryId { get; set; }
    public bool CategoryOverride { get; set; }
    /// <summary>
    /// StatusId holds the numeric status and Status its display text; nothing here ties the two, so
    /// code filling the model must set both.
    /// </summary>
    public int StatusId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Status")]
    public string Status { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokStatus")]
    public string TikTokStatus { get; set; }
    public string AuditStatus { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastPrice")]
    public string LastPrice { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastQuantity")]
    public int? LastQuantity { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastError")]
    public string LastError { get; set; }
    public string LastIssues { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// These times are nullable, so null marks a step with no time yet; UpdatedOn is not, and reads
    /// DateTime.MinValue if never set.
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }
    public DateTime? SubmittedOn { get; set; }
    public DateTime? LastStatusCheck { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    #endregion
}
