/*
 * Holds one stored row per order line, pairing integer store-side identifiers with the line's
 * string identifiers on TikTok Shop, its package and status texts, and two flags.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents one line item of an imported TikTok Shop order
/// </summary>
public class TikTokShopOrderItem : BaseEntity
{
  #region Properties

  public int TikTokOrderId { get; set; }
  public int OrderItemId { get; set; }
  public string LineItemId { get; set; }
  public string TikTokProductId { get; set; }
  public string TikTokSkuId { get; set; }
  public string SellerSku { get; set; }
  /// <summary>
  /// Package fields sit on each line, so lines of one order can carry different packages and
  /// statuses.
  /// </summary>
  public string PackageId { get; set; }
  public string PackageStatus { get; set; }
  public string DisplayStatus { get; set; }
  public bool ShippedByPlugin { get; set; }
  public bool Cancelled { get; set; }

  #endregion
}
