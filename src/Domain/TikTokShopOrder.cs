/*
 * Records one TikTok Shop order for the account and store it was imported under, linking
 * TikTokOrderId to the nopCommerce OrderId. It keeps the TikTok-side status, the fulfilment,
 * shipping and delivery details, the buyer id, the cancellation fields and nullable UTC
 * timestamps. It also tracks the progress of the import and of the tracking upload, with an
 * attempt counter and a next-attempt time for the tracking upload. ImportStatusId and
 * TrackingStatusId hold the values, and ImportStatus and TrackingStatus cast them to and from
 * their enums.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Tracks one imported TikTok Shop order and its mapping to a nopCommerce order.
/// </summary>
public class TikTokShopOrder : BaseEntity
{
  #region Properties

  public int AccountId { get; set; }
  public int StoreId { get; set; }
  public string TikTokOrderId { get; set; }
  public int OrderId { get; set; }
  public string TikTokStatus { get; set; }
  public string FulfillmentType { get; set; }

  /// <summary>
  /// Shipping type from TikTok Shop.
  /// </summary>
  public string ShippingType { get; set; }
  public string DeliveryOptionId { get; set; }

  /// <summary>
  /// TikTok Shop warehouse this order ships from.
  /// </summary>
  public string WarehouseId { get; set; }
  public string BuyerUserId { get; set; }
  public bool BuyerRequestCancel { get; set; }
  public DateTime? CreateTimeUtc { get; set; }
  public DateTime? PaidTimeUtc { get; set; }
  public DateTime? UpdateTimeUtc { get; set; }
  public DateTime? RtsSlaTimeUtc { get; set; }
  public int ImportStatusId { get; set; }
  public int TrackingStatusId { get; set; }
  public int TrackingAttempts { get; set; }
  public DateTime? NextTrackingAttemptOnUtc { get; set; }
  public string CancelId { get; set; }
  public string CancellationStatus { get; set; }
  public string LastError { get; set; }
  /// <summary>
  /// PiiDeletedOnUtc is nullable and has no value until a deletion time is recorded.
  /// </summary>
  public DateTime? PiiDeletedOnUtc { get; set; }
  public DateTime CreatedOnUtc { get; set; }
  public DateTime UpdatedOnUtc { get; set; }

  #endregion

  #region Custom properties

  /// <summary>
  /// Neither cast checks its range, so an id with no matching member reads back as an undefined
  /// enum value.
  /// </summary>
  public TikTokShopOrderImportStatus ImportStatus
  {
    get => (TikTokShopOrderImportStatus)ImportStatusId;
    set => ImportStatusId = (int)value;
  }

  public TikTokShopTrackingStatus TrackingStatus
  {
    get => (TikTokShopTrackingStatus)TrackingStatusId;
    set => TrackingStatusId = (int)value;
  }

  #endregion
}
