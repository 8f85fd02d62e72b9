/*
 * Holds the admin filter for a product search tied to one account: a name filter, a category id
 * and the category choices for a dropdown. Paging comes from BaseSearchModel.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

public record AddProductSearchModel : BaseSearchModel
{
    public AddProductSearchModel()
    {
        // Starts empty so views can enumerate the options before any are added.
        AvailableCategories = [];
    }
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
    public string SearchProductName { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
    public int SearchCategoryId { get; set; }

    public IList<SelectListItem> AvailableCategories { get; set; }
}
