/*
 * Filters of the category-map grid: the account whose mappings are shown, its drop-down items
 * (empty until filled), a mapped-only switch and a category name search.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Search model of the category-map grid
/// </summary>
public record CategoryMapSearchModel : BaseSearchModel
{
    #region Properties

    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; } = new List<SelectListItem>();
    public bool MappedOnly { get; set; }
    public string SearchCategoryName { get; set; }

    #endregion
}
