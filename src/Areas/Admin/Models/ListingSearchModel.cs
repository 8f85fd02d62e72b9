/*
 * Holds the filters the admin listing grid is searched by (account, status, category and free
 * text) and the option lists for their dropdowns, on top of the paging fields BaseSearchModel
 * supplies. The constructor creates all three lists empty, so views and code that fill them never
 * meet null.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Search model for filtering listings in the admin grid.
/// </summary>
public record ListingSearchModel : BaseSearchModel
{
    #region Ctor

    public ListingSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.SearchText")]
    public string SearchText { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Category")]
    public int CategoryId {get; set;}
    public IList<SelectListItem> AvailableCategories {get; set;}

    #endregion
}
