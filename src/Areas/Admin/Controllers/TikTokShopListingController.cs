/*
 * Backs the TikTok Shop listings grid and the buttons of the product-page panel. List builds the
 * filter drop-downs; the grid then posts to ListingList for pages of listings and to ProductList
 * for the add-product picker. The bulk actions pass the selected ids to TikTokShopManager and
 * answer with JSON through RunResultAsync. The product panel actions UploadProduct and SetCategory
 * instead report through a notification and send the browser back to the product edit page. Run
 * messages are formatted by TikTokShopModelFactory under the same 'Listing.RunResult' resource
 * prefix.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// The TikTok Shop listings admin controller: the listings screen and the actions of the product panel.
/// </summary>
[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
public class TikTokShopListingController : BaseAdminController
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IProductService _productService;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopListingService _listingService;
    protected readonly TikTokShopManager _tikTokShopManager;
    protected readonly TikTokShopModelFactory _modelFactory;

    #endregion

    #region Ctor

    public TikTokShopListingController(ICategoryService categoryService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IProductService productService,
        TikTokShopAccountService accountService,
        TikTokShopListingService listingService,
        TikTokShopManager tikTokShopManager,
        TikTokShopModelFactory modelFactory)
    {
        _categoryService = categoryService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _productService = productService;
        _accountService = accountService;
        _listingService = listingService;
        _tikTokShopManager = tikTokShopManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Answers the message of a run as JSON.
    /// </summary>
    protected async Task<IActionResult> RunResultAsync(TikTokShopRunResult result)
    {
        // The factory turns the run result into a text and a success flag; the caller gets both as
        // JSON.
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, $"{TikTokShopDefaults.LocalizationPrefix}Listing.RunResult");
        return Json(new { success, message });
    }

    /// <summary>
    /// Goes back to the product page with the message of a product panel action.
    /// </summary>
    protected IActionResult BackToProduct(int productId, string message, bool success)
    {
        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        // The product panel actions return to the product's edit page by path, not to this
        // controller's list.
        return Redirect($"/Admin/Product/Edit/{productId}");
    }

    #endregion

    #region Methods

    public async Task<IActionResult> List()
    {
        var searchModel = new ListingSearchModel();
        searchModel.SetGridPageSize();
        // The factory is given the account drop-down list, and its return value becomes the
        // preselected account.
        searchModel.AccountId = await _modelFactory.PrepareAccountsAsync(searchModel.AvailableAccounts, 0);
        // Pending only picks the enum type, and false keeps it from being marked selected; the
        // items are rebuilt with their text and value alone.
        searchModel.AvailableStatuses = (await TikTokShopListingStatus.Pending.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // Hidden categories are included, each shown by its full breadcrumb path with its id as
        // the value.
        foreach (var category in await _categoryService.GetAllCategoriesAsync(showHidden: true))
            searchModel.AvailableCategories.Add(new SelectListItem(await _categoryService.GetFormattedBreadCrumbAsync(category), category.Id.ToString()));

        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopListing/List.cshtml", searchModel);
    }

    [HttpPost]
    public async Task<IActionResult> ListingList(ListingSearchModel searchModel)
    {
        // The grid counts pages from 1 and the service counts its page index from 0, hence Page -
        // 1.
        var listings = await _listingService.SearchListingsAsync(searchModel.AccountId, searchModel.StatusId, searchModel.CategoryId, searchModel.SearchText,
            searchModel.Page - 1, searchModel.PageSize);
        // Products and accounts are loaded once into dictionaries keyed by id, so each row needs a
        // lookup rather than a query. Distinct avoids asking for the same product twice when it is
        // listed on several accounts.
        var products = (await _productService.GetProductsByIdsAsync(listings.Select(listing => listing.ProductId).Distinct().ToArray())).ToDictionary(product => product.Id);
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToDictionary(account => account.Id);

        // GetValueOrDefault hands null to the factory for a row whose product or account is not
        // found.
        var model = await new ListingListModel().PrepareToGridAsync(searchModel, listings, () => listings.SelectAwait(async listing =>
            await _modelFactory.PrepareListingModelAsync(listing, products.GetValueOrDefault(listing.ProductId),
                TikTokShopAccountService.GetRegion(accounts.GetValueOrDefault(listing.AccountId)))));

        return Json(model);
    }

    [HttpPost]
    public async Task<IActionResult> ProductList(AddProductSearchModel searchModel)
    {
        // The page is shifted from 1-based to 0-based here, as in ListingList.
        var products = await _listingService.SearchProductsAsync(searchModel.SearchProductName, searchModel.SearchCategoryId, searchModel.Page - 1, searchModel.PageSize);

        // IsListed is looked up for each product row against the selected account, which makes one
        // service call per row on the current page.
        var model = await new AddProductListModel().PrepareToGridAsync(searchModel, products, () => products.SelectAwait(async product => new AddProductModel
        {
            Id = product.Id,
            Name = product.Name,
            Sku = product.Sku,
            Gtin = product.Gtin,
            Published = product.Published,
            IsListed = await _listingService.GetListingAsync(searchModel.AccountId, product.Id) != null
        }));

        return Json(model);
    }

    [HttpPost]
    public async Task<IActionResult> AddProducts(AddProductToListingModel model)
    {
        // The manager returns how many products were queued, together with a list of error texts.
        var (productCount, errors) = await _tikTokShopManager.EnqueueProductsAsync(model.AccountId, model.SelectedProductIds);

        var message = string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Listing.Queued"), productCount);
        // The queued-count message comes first and each error follows on its own line. Success is
        // true only when the error list is empty; for example, 4 queued with one error gives two
        // lines and success false.
        return Json(new { success = !errors.Any(), message = string.Join(Environment.NewLine, errors.Prepend(message)) });
    }

    [HttpPost]
    public async Task<IActionResult> UploadSelected(List<int> selectedIds)
    {
        return await RunResultAsync(await _tikTokShopManager.UploadListingsNowAsync(selectedIds));
    }

    [HttpPost]
    public async Task<IActionResult> RefreshSelected(List<int> selectedIds)
    {
        return await RunResultAsync(await _tikTokShopManager.RefreshListingsNowAsync(selectedIds));
    }

    [HttpPost]
    public async Task<IActionResult> SyncSelected(List<int> selectedIds)
    {
        return await RunResultAsync(await _tikTokShopManager.SyncPriceQuantityNowAsync(selectedIds));
    }

    [HttpPost]
    public async Task<IActionResult> DeactivateSelected(List<int> selectedIds)
    {
        return await RunResultAsync(await _tikTokShopManager.DeactivateTikTokListingsAsync(selectedIds));
    }

    [HttpPost]
    public async Task<IActionResult> LinkExisting(int accountId)
    {
        // The manager returns three counts and an optional error.
        var (linked, alreadyLinked, unknown, error) = await _tikTokShopManager.LinkExistingProductsAsync(accountId);

        var message = string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Listing.Linked"), linked, alreadyLinked, unknown);
        // The three counts always fill the 'Listing.Linked' text; a non-empty error makes success
        // false and is added on the next line.
        return Json(new { success = string.IsNullOrEmpty(error), message = string.IsNullOrEmpty(error) ? message : $"{message}{Environment.NewLine}{error}" });
    }

    [HttpPost]
    public async Task<IActionResult> UploadNow(int accountId)
    {
        // Unlike UploadSelected, this starts an upload for a whole account rather than for
        // selected ids. It passes waitForRun: true and reports the result that comes back.
        return await RunResultAsync(await _tikTokShopManager.UploadListingsAsync(accountId, waitForRun: true));
    }

    [HttpPost]
    public async Task<IActionResult> UploadProduct(int accountId, int productId)
    {
        // The result is formatted like the grid actions, but BackToProduct delivers it as a
        // notification on the product page.
        var (message, success) = await _modelFactory.FormatRunResultAsync(await _tikTokShopManager.UploadProductNowAsync(accountId, productId),
            $"{TikTokShopDefaults.LocalizationPrefix}Listing.RunResult");

        return BackToProduct(productId, message, success);
    }

    [HttpPost]
    public async Task<IActionResult> SetCategory(int accountId, int productId, string categoryId)
    {
        var count = await _tikTokShopManager.SetCategoryAsync(accountId, productId, categoryId);

        // The count returned by SetCategoryAsync fills the 'Listing.CategorySaved' text, and the
        // outcome is always reported as a success, even when the count is 0.
        return BackToProduct(productId, string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Listing.CategorySaved"), count), true);
    }

    #endregion
}
