using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Tracks a nopCommerce picture uploaded to TikTok Shop.
/// </summary>
public class TikTokShopImage : BaseEntity
{
  #region Properties

  public int AccountId { get; set; }
  public int PictureId { get; set; }
  public string Uri { get; set; }
  public string Url { get; set; }
  public int Width { get; set; }
  public int Height { get; set; }
  public DateTime CreatedOnUtc { get; set; }

  #endregion
}
