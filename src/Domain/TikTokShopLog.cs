/*
 * Holds one plugin log entry, tied to an account, store, order, product or SKU through plain int
 * and string fields, with message and details text. LogTypeId and LogLevelId hold the values, and
 * LogType and LogLevel cast them to and from their enums without range checks.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// A row in the plugin's own log.
/// </summary>
public class TikTokShopLog : BaseEntity
{
  #region Properties

  public int AccountId { get; set; }
  public int StoreId { get; set; }
  public int LogTypeId { get; set; }
  public int LogLevelId { get; set; }
  public int OrderId { get; set; }
  public int ProductId { get; set; }
  public string Sku { get; set; }
  public string Message { get; set; }
  public string Details { get; set; }
  public DateTime CreatedOnUtc { get; set; }

  #endregion

  #region Custom properties

  public TikTokShopLogType LogType
  {
    get => (TikTokShopLogType)LogTypeId;
    set => LogTypeId = (int)value;
  }

  public TikTokShopLogLevel LogLevel
  {
    get => (TikTokShopLogLevel)LogLevelId;
    set => LogLevelId = (int)value;
  }

  #endregion
}
