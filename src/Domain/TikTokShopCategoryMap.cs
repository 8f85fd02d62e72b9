using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Maps a nopCommerce category to a TikTok Shop category, per account.
/// </summary>
public class TikTokShopCategoryMap : BaseEntity
{
  #region Properties

  public int AccountId { get; set; }
  public int CategoryId { get; set; }
  public string TikTokCategoryId { get; set; }
  public string TikTokCategoryName { get; set; }

  #endregion
}
