/*
 * Records one nopCommerce product, or one of its attribute combinations, as pushed to a TikTok
 * Shop account. It keeps the TikTok product and SKU ids, the last pushed price and quantity, the
 * error and issue text, an attempt counter with the next attempt time, and status timestamps.
 * StatusId holds the state, and Status casts it to and from TikTokShopListingStatus.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Tracks one push of a nopCommerce product (or an attribute combination of it)
/// to TikTok Shop, plus its sync status.
/// </summary>
public class TikTokShopListing : BaseEntity
{
  #region Properties

  public int AccountId { get; set; }
  public int ProductId { get; set; }
  public int CombinationId { get; set; }
  public bool IsParent { get; set; }
  public string Sku { get; set; }
  public string TikTokProductId { get; set; }
  public string TikTokSkuId { get; set; }
  public string CategoryId { get; set; }
  public bool CategoryOverride { get; set; }
  public int StatusId { get; set; }
  public string TikTokStatus { get; set; }
  public string AuditStatus { get; set; }
  public string DataHash { get; set; }
  public decimal? LastPrice { get; set; }
  public int? LastQuantity { get; set; }
  public string LastError { get; set; }
  public string LastIssues { get; set; }
  public int Attempts { get; set; }
  public DateTime? NextAttemptOnUtc { get; set; }
  public DateTime? SubmittedOnUtc { get; set; }
  public DateTime? LastStatusCheckUtc { get; set; }
  public DateTime CreatedOnUtc { get; set; }
  public DateTime UpdatedOnUtc { get; set; }

  #endregion

  #region Custom properties

  /// <summary>
  /// The cast has no range check, so a StatusId with no matching member reads back as an undefined
  /// enum value.
  /// </summary>
  public TikTokShopListingStatus Status
  {
    get => (TikTokShopListingStatus)StatusId;
    set => StatusId = (int)value;
  }

  #endregion
}
