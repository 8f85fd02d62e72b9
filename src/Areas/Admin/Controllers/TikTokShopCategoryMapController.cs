/*
 * Serves the admin pages that map store categories to TikTok Shop categories for each account.
 * List renders the grid page with an account selector. MapList joins every store category with its
 * saved map and inherited mapping, filters, sorts and pages the rows, then adds required attribute
 * names for the visible page only. Save checks and stores a single map, filling a missing name
 * from the remote category path, and warns about required attributes. SearchCategories forwards
 * keyword search or suggestion to the manager and shapes the results for the client.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

public class TikTokShopCategoryMapController : BaseAdminController
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizationService _localizationService;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopListingService _listingService;
    protected readonly TikTokShopManager _tikTokShopManager;
    protected readonly TikTokShopModelFactory _modelFactory;

    #endregion Fields

    #region Ctor

    public TikTokShopCategoryMapController(
        ICategoryService categoryService,
        ILocalizationService localizationService,
        TikTokShopAccountService accountService,
        TikTokShopListingService listingService,
        TikTokShopManager tikTokShopManager,
        TikTokShopModelFactory modelFactory)
    {
        _categoryService = categoryService;
        _localizationService = localizationService;
        _accountService = accountService;
        _listingService = listingService;
        _tikTokShopManager = tikTokShopManager;
        _modelFactory = modelFactory;
    }

    #endregion Ctor

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new CategoryMapSearchModel();
        // The page size has to be set before the view renders, so the grid's first request uses
        // the configured size.
        model.SetGridPageSize();
        // The factory fills the account dropdown, and its return value becomes the selected
        // account for the grid.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopCategoryMap/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(CategoryMapSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // An unknown account gives an empty grid rather than an error, so the page still renders,
        // for example before any account exists.
        if (account == null)
            return Json(new CategoryMapListModel().PrepareToGrid(searchModel, new List<CategoryMapModel>().ToPagedList(searchModel), () => new List<CategoryMapModel>()));

        // Hidden categories are included and no store filter applies, so every category can be
        // mapped.
        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        // This lookup turns the inheriting ancestor's id into its name without another service
        // call.
        var categoriesById = categories.ToDictionary(category => category.Id);
        var maps = await _listingService.GetCategoryMapsAsync(account.Id);
        var defaultText = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.Category.Inherited.Default");
        var rows = new List<CategoryMapModel>();

        foreach (var category in categories)
        {
            // Maps are keyed by store category id, so a missing entry means the category has no
            // mapping of its own.
            maps.TryGetValue(category.Id, out var map);
            // Mapped-only keeps direct mappings alone, so a category that only inherits a mapping
            // is dropped.
            if (searchModel.MappedOnly && map is null)
                continue;

            // The breadcrumb is built from the list already loaded, and the name filter searches
            // it. So "Shoes" also matches "Clothing >> Shoes >> Boots".
            var formattedBreadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, categories, " >> ");
            if (!string.IsNullOrWhiteSpace(searchModel.SearchCategoryName) &&
                !formattedBreadcrumb.Contains(searchModel.SearchCategoryName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                continue;

            // inheritedFrom is an ancestor category id. Zero, or an id not in the list, shows the
            // localized default text instead.
            var (inheritedId, inheritedName, inheritedFrom) = await _listingService.GetInheritedCategoryAsync(account, category.Id);
            rows.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = formattedBreadcrumb,
                Name = category.Name,
                TikTokCategoryId = map?.TikTokCategoryId,
                TikTokCategoryName = map?.TikTokCategoryName,
                InheritedCategoryId = inheritedId,
                InheritedCategoryName = inheritedName,
                InheritedFrom = inheritedFrom > 0 && categoriesById.TryGetValue(inheritedFrom, out var parentCategory)
                    ? parentCategory.Name
                    : defaultText
            });
        }

        // Rows are sorted by full breadcrumb, which keeps children under their parents. Paging
        // runs after filtering, so the totals count only the rows that matched.
        var page = rows.OrderBy(row => row.CategoryName, StringComparer.InvariantCultureIgnoreCase).ToList().ToPagedList(searchModel);
        // Only rows on the current page with a direct TikTok id get attribute lookups. This caps
        // the calls at one page, and inherited rows get none.
        foreach (var row in page.Where(row => !string.IsNullOrEmpty(row.TikTokCategoryId)))
        {
            var attributes = await _tikTokShopManager.GetCachedCategoryAttributesAsync(account, row.TikTokCategoryId);
            row.RequiredAttributes = string.Join(Environment.NewLine, TikTokShopManager.GetRequiredAttributeNames(attributes));
        }

        // The paged list supplies both the total count and the page data.
        return Json(new CategoryMapListModel().PrepareToGrid(searchModel, page, () => page));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Save(int accountId, int categoryId, string tikTokCategoryId, string tikTokCategoryName)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);
        if (account is null || category is null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.CategoryMap.InvalidData") });

        // A blank id skips this check. Otherwise the trimmed id must be all digits: " 600001 "
        // passes and "60a" fails.
        if (!string.IsNullOrWhiteSpace(tikTokCategoryId) && !tikTokCategoryId.Trim().All(char.IsDigit))
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.CategoryMap.IdNumber") });

        // The name is fetched only when an id is given, no name was sent and the account has
        // credentials. If the lookup returns no category, the name is saved as null.
        if (!string.IsNullOrWhiteSpace(tikTokCategoryId) && string.IsNullOrWhiteSpace(tikTokCategoryName) &&
            TikTokShopAccountService.HasCredentials(account))
        {
            var categoryInfo = await _tikTokShopManager.GetCategoryInfoAsync(account, tikTokCategoryId);
            tikTokCategoryName = categoryInfo?.Path;
        }

        await _listingService.SaveCategoryMapAsync(account.Id, category.Id, tikTokCategoryId, tikTokCategoryName);

        var message = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.CategoryMap.Saved");
        // The map is saved before this check, so a failed or empty attribute lookup still returns
        // success. The required names are only appended as a warning, for example "brand, size".
        if (!string.IsNullOrWhiteSpace(tikTokCategoryId) && TikTokShopAccountService.HasCredentials(account))
        {
            // This uses the uncached lookup, unlike the grid, and ignores the second tuple
            // element.
            var (attributes, _) = await _tikTokShopManager.GetCategoryAttributesAsync(account, tikTokCategoryId);
            var required = TikTokShopManager.GetRequiredAttributeNames(attributes);
            if (required.Any())
                message += Environment.NewLine + string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.TikTokShop.CategoryMap.RequiredAttributes"),
                    string.Join(", ", required));
        }

        return Json(new { success = true, message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SearchCategories(int accountId, string keywords, bool suggest = false)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.Listing.Error.Account") });

        IList<TikTokShopCategoryInfo> categories;
        string errorMessage;
        // The suggest flag chooses keyword suggestion over plain category search. Both return the
        // same tuple shape.
        if (suggest)
            (categories, errorMessage) = await _tikTokShopManager.SuggestCategoriesAsync(account, keywords);
        else
            (categories, errorMessage) = await _tikTokShopManager.SearchCategoriesAsync(account, keywords);

        // A non-empty error message fails the request, whatever categories came back.
        if (!string.IsNullOrEmpty(errorMessage))
            return Json(new { success = false, message = errorMessage });

        // No matches still counts as success, with a localized message and the empty list.
        if (!categories.Any())
            return Json(new
            {
                success = true,
                message = await _localizationService.GetResourceAsync("MelveVo.TikTokShop.CategoryMap.SearchEmpty"),
                categories
            });

        return Json(new
        {
            success = true,
            categories = categories.Select(category => new
            {
                id = category.Id,
                name = string.IsNullOrEmpty(category.Path) ? category.Name : category.Path,
                displayName = category.DisplayName
            })
        });
    }

    #endregion Methods
}
