using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Represents one store category of the category-map grid with its own, inherited TikTok category
/// </summary>
public record CategoryMapModel : BaseNopModel
{
    #region Properties

    public int AccountId { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string Name { get; set; }
    public string TikTokCategoryId { get; set; }
    public string TikTokCategoryName { get; set; }
    public string InheritedCategoryId { get; set; }
    public string InheritedCategoryName { get; set; }
    /// <summary>
    /// Name of the store category the inherited TikTok category comes from, or the account's default text
    /// </summary>
    public string InheritedFrom { get; set; }
    public string RequiredAttributes { get; set; }

    #endregion
}
