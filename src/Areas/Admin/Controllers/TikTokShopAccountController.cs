/*
 * Runs the admin pages for TikTok Shop accounts: a paged grid, create and edit forms, delete, and
 * AJAX actions that exchange an authorization code, load warehouses and shipping providers, search
 * brands and disconnect. Page actions build an AccountModel with PrepareModelAsync, which copies
 * the stored settings and then adds read-only connection values and drop-down lists. Posted forms
 * are checked for a valid store, written back through MapModelToAccountAsync, and saved; on edit,
 * SaveAccountAsync also clears the account cache when the app credentials change and switches the
 * shop when another one is chosen. Every public action requires the plugin-management permission.
 * AJAX actions answer with JSON carrying success and message.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// The TikTok Shop accounts admin controller.
/// </summary>
public class TikTokShopAccountController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly TikTokShopAccountService _accountService;
    /// <summary>
    /// Used only by the grid, for per-account listing counts by status.
    /// </summary>
    protected readonly TikTokShopListingService _listingService;
    /// <summary>
    /// Handles authorization, connection tests, shop, warehouse, brand and shipping-provider
    /// lookups, disconnecting and per-account cache clearing in this controller.
    /// </summary>
    protected readonly TikTokShopManager _tikTokShopManager;
    /// <summary>
    /// Used here only for GetConnectionStateAsync, which gives the connection label and its CSS
    /// class for the grid and the edit form.
    /// </summary>
    protected readonly TikTokShopModelFactory _modelFactory;

    #endregion

    #region Ctor

    public TikTokShopAccountController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        TikTokShopAccountService accountService,
        TikTokShopListingService listingService,
        TikTokShopManager tikTokShopManager,
        TikTokShopModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _accountService = accountService;
        _listingService = listingService;
        _tikTokShopManager = tikTokShopManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prepares the drop down lists.
    /// </summary>
    protected async Task PrepareListsAsync(AccountModel model, TikTokShopAccount account)
    {
        // The store id goes in as a string, so the selected option binds back to model.StoreId.
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // Only the enum type of the receiver matters here; false keeps that value from being
        // marked selected. The items are rebuilt with only text and value, so the view selects the
        // option from the model's ListingModeId. The same pattern is used for the next two lists.
        model.AvailableListingModes = (await ListingMode.Manual.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableProductKeys = (await ProductKey.Sku.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        // The category version list is fixed to two values from TikTokShopDefaults and is not
        // fetched from TikTok Shop.
        model.AvailableCategoryVersions =
        [
            new SelectListItem(TikTokShopDefaults.ThreeLevelCategoryVersion, TikTokShopDefaults.ThreeLevelCategoryVersion),
            new SelectListItem(TikTokShopDefaults.GlobalCategoryVersion, TikTokShopDefaults.GlobalCategoryVersion)
        ];

        // A null account (a new or unsaved form) gets no shop lookup. Otherwise only the cached
        // shop list is read, so an empty cache gives an empty list.
        var shops = account == null ? [] : await _tikTokShopManager.GetCachedShopsAsync(account);
        foreach (var shop in shops)
            model.AvailableShops.Add(new SelectListItem(shop.DisplayName, shop.Id));

        // If the stored shop is not in the list, for example because the cache is empty, an entry
        // is added so the form still shows the current choice. ShopName "A", Region "US", ShopCode
        // "C1" gives the label "A (US, C1)".
        if (!string.IsNullOrWhiteSpace(model.ShopId) &&
            !model.AvailableShops.Any(item => item.Value == model.ShopId))
            model.AvailableShops.Add(new SelectListItem($"{model.ShopName} ({model.Region}, {model.ShopCode})", model.ShopId));

        // The first option has an empty value for automatic selection. MapModelToAccountAsync
        // stores a blank WarehouseId as null.
        model.AvailableWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Warehouse.AutoSelect"), string.Empty));
        // This uses the same null-account rule and cache-only read as the shop list above.
        var warehouses = account == null ? [] : await _tikTokShopManager.GetCachedWarehousesAsync(account);

        foreach (var warehouse in warehouses)
            model.AvailableWarehouses.Add(new SelectListItem(warehouse.DisplayName, warehouse.Id));

        // This is the same fallback as for shops. WarehouseId "7" with a stored WarehouseName
        // "Main" gives "Main (7)". With no stored name the label is just "7".
        if (!string.IsNullOrWhiteSpace(model.WarehouseId) &&
            !model.AvailableWarehouses.Any(item => item.Value == model.WarehouseId))
            model.AvailableWarehouses.Add(new SelectListItem(string.IsNullOrEmpty(account?.WarehouseName) ? model.WarehouseId : $"{account.WarehouseName} ({model.WarehouseId})", model.WarehouseId));
    }

    /// <summary>
    /// Prepares the read-only connection values of the account model.
    /// </summary>
    protected async Task PrepareReadOnlyValuesAsync(AccountModel model, TikTokShopAccount account)
    {
        (model.CallbackUrl, model.CallbackUrlIsHttps) = await _tikTokShopManager.GetAuthBaseUrlAsync(account?.StoreId ?? model.StoreId);

        // The callback URL above uses the account's store, or for a new account the store picked
        // in the form. Everything below needs a saved account, so a create form stops here.
        if (account == null)
            return;

        // Only whether a secret is stored reaches the model. PrepareModelAsync does not copy the
        // secret itself.
        model.HasAppSecret = !string.IsNullOrEmpty(account.AppSecret);
        // Being authorized only means a refresh token is stored. IsConnected is decided separately
        // by HasCredentials.
        model.IsAuthorized = !string.IsNullOrEmpty(account.RefreshToken);
        model.IsConnected = TikTokShopAccountService.HasCredentials(account);
        (model.ConnectionState, model.ConnectionStateCss) = await _modelFactory.GetConnectionStateAsync(account);
        model.SellerName = account.SellerName;
        model.SellerBaseRegion = account.SellerBaseRegion;
        // "a,b" is shown as "a, b". A null scope list stays null.
        model.GrantedScopes = account.GrantedScopes?.Replace(",", ", ");
        // Each stored UTC timestamp is converted to the current user's time zone. A missing
        // timestamp stays null.
        model.ConnectedOn = account.ConnectedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ConnectedOnUtc.Value, DateTimeKind.Utc) : null;
        model.AccessTokenExpiresOn = account.AccessTokenExpiresOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.AccessTokenExpiresOnUtc.Value, DateTimeKind.Utc) : null;
        model.RefreshTokenExpiresOn = account.RefreshTokenExpiresOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc) : null;
        model.ShopName = account.ShopName;
        model.ShopCode = account.ShopCode;
        model.Region = account.Region;
        // If no region is found for the account, the null-conditional reads leave the region name
        // and currency null.
        var region = TikTokShopAccountService.GetRegion(account);
        model.RegionName = region?.DisplayName;
        model.RegionCurrency = region?.CurrencyCode;
        model.SellerType = account.SellerType;
        model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc) : null;
    }

    /// <summary>
    /// Prepares the account model.
    /// </summary>
    protected async Task<AccountModel> PrepareModelAsync(TikTokShopAccount account, bool saved)
    {
        // AppSecret is not copied into the model, and ImportOrdersFrom is converted from UTC to
        // the user's time zone. Lists and read-only values are added after this initializer.
        var model = new AccountModel
        {
            //general
            Id = account.Id,
            Name = account.Name,
            Active = account.Active,
            StoreId = account.StoreId,
            DisplayOrder = account.DisplayOrder,
            //connection
            AppKey = account.AppKey,
            ServiceId = account.ServiceId,
            UseUsPartnerCenter = account.UseUsPartnerCenter,
            ShopId = account.ShopId,
            CategoryVersion = account.CategoryVersion,
            WarehouseId = account.WarehouseId,
            //listing
            ListingModeId = account.ListingModeId,
            ProductKeyId = account.ProductKeyId,
            SkuPrefix = account.SkuPrefix,
            DefaultCategoryId = account.DefaultCategoryId,
            DefaultCategoryName = account.DefaultCategoryName,
            DefaultBrandId = account.DefaultBrandId,
            IncludeDescription = account.IncludeDescription,
            DefaultPackageWeightKg = account.DefaultPackageWeightKg,
            DefaultPackageLengthCm = account.DefaultPackageLengthCm,
            DefaultPackageWidthCm = account.DefaultPackageWidthCm,
            DefaultPackageHeightCm = account.DefaultPackageHeightCm,
            ResponsiblePersonId = account.ResponsiblePersonId,
            ManufacturerId = account.ManufacturerId,
            //products
            UploadPrices = account.UploadPrices,
            PriceMarkupPercent = account.PriceMarkupPercent,
            UploadQuantities = account.UploadQuantities,
            QuantityReserve = account.QuantityReserve,
            MaxQuantity = account.MaxQuantity,
            DefaultQuantity = account.DefaultQuantity,
            //orders
            ImportOrders = account.ImportOrders,
            ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc) : null,
            ImportFbtOrders = account.ImportFbtOrders,
            UseOneCustomerForAllOrders = account.UseOneCustomerForAllOrders,
            VirtualCustomerEmail = account.VirtualCustomerEmail,
            UnknownProductBehaviourId = account.UnknownProductBehaviourId,
            //cancellations
            AcceptCancellationRequests = account.AcceptCancellationRequests,
            CancelOnTikTokShop = account.CancelOnTikTokShop,
            CancellationReason = account.CancellationReason,
            //tracking
            UploadTracking = account.UploadTracking,
            DefaultShippingProvider = account.DefaultShippingProvider,
            CarrierMapping = account.CarrierMapping
        };

        // Warehouses are never fetched live at preparation time.
        // The model only displays the selection available from the saved account
        // or from warehouses cached by a previous explicit load action.

        await PrepareReadOnlyValuesAsync(model, saved ? account : null);
        // With saved false (the create form), both preparations get null. The new form then gets
        // no shop or warehouse lookups, and the callback URL comes from the model's store id.
        await PrepareListsAsync(model, saved ? account : null);
        return model;
    }

    /// <summary>
    /// Maps the account model to the account entity.
    /// </summary>
    /// <returns>Whether the application credentials have changed.</returns>
    protected async Task<bool> MapModelToAccountAsync(AccountModel model, TikTokShopAccount account)
    {
        // This must run before the fields below are overwritten, because it compares against the
        // stored values. Keys are compared after trimming, so a stored "abc" and a posted " abc "
        // count as unchanged. A blank posted secret never counts as a change. For a new account,
        // any non-null posted key counts as changed.
        var appChanged = !string.Equals(account.AppKey, model.AppKey?.Trim(), StringComparison.InvariantCulture)
                      || (!string.IsNullOrWhiteSpace(model.AppSecret) && !string.Equals(account.AppSecret, model.AppSecret.Trim(), StringComparison.InvariantCulture));

        //changed application credentials invalidate the existing authorization
        if (appChanged)
            TikTokShopHttpClient.ClearTokens(account);

        //general
        account.Name = model.Name?.Trim();
        account.Active = model.Active;
        account.StoreId = model.StoreId;
        account.DisplayOrder = model.DisplayOrder;

        //connection
        account.AppKey = model.AppKey?.Trim();
        // A blank secret keeps the stored one, so the edit form can be saved without typing the
        // secret again.
        if (!string.IsNullOrWhiteSpace(model.AppSecret))
            account.AppSecret = model.AppSecret.Trim();
        // Blank optional ids are stored as null throughout this method, not as empty strings.
        account.ServiceId = string.IsNullOrWhiteSpace(model.ServiceId) ? null : model.ServiceId.Trim();
        account.UseUsPartnerCenter = model.UseUsPartnerCenter;
        // A blank category version keeps the previous value instead of clearing it.
        if (!string.IsNullOrWhiteSpace(model.CategoryVersion))
            account.CategoryVersion = model.CategoryVersion.Trim();
        //the display name of the selected warehouse is taken from the cached warehouse list when available;
        //a changed warehouse that the list doesn't hold has no name
        var previousWarehouseId = account.WarehouseId;
        // ShopId is not mapped in this method. A different posted shop is applied only by
        // RefreshAuthorizedShopAsync in SaveAccountAsync.
        account.WarehouseId = string.IsNullOrWhiteSpace(model.WarehouseId) ? null : model.WarehouseId.Trim();
        if (!string.IsNullOrEmpty(account.WarehouseId))
        {
            // Only the cached warehouse list is searched; nothing is fetched here. A cache miss
            // leads to one of the two cases below.
            var selectedWarehouse = (await _tikTokShopManager.GetCachedWarehousesAsync(account)).FirstOrDefault(item => item.Id == account.WarehouseId);
            // A match stores its name, cut to 400 characters. On a miss, the stored name is kept
            // if the id did not change. Example: stored "7" named "Main" with an empty cache keeps
            // "Main" when "7" is posted, and clears the name when "8" is posted.
            if (selectedWarehouse != null)
                account.WarehouseName = CommonHelper.EnsureMaximumLength(selectedWarehouse.Name, 400);
            else if (account.WarehouseId != previousWarehouseId)
                account.WarehouseName = null;
        }
        else
            account.WarehouseName = null;

        //listing
        account.ListingModeId = model.ListingModeId;
        account.ProductKeyId = model.ProductKeyId;
        // A null prefix becomes an empty string, not null.
        account.SkuPrefix = model.SkuPrefix?.Trim() ?? string.Empty;
        account.DefaultCategoryId = string.IsNullOrWhiteSpace(model.DefaultCategoryId) ? null : model.DefaultCategoryId.Trim();
        // This reads the DefaultCategoryId set on the line above, so the two lines must stay in
        // this order. A name is kept only when a category id exists, and it is cut to 400
        // characters.
        account.DefaultCategoryName = string.IsNullOrWhiteSpace(account.DefaultCategoryId) ? null : CommonHelper.EnsureMaximumLength(model.DefaultCategoryName?.Trim(), 400);
        account.DefaultBrandId = string.IsNullOrWhiteSpace(model.DefaultBrandId) ? null : model.DefaultBrandId.Trim();
        account.IncludeDescription = model.IncludeDescription;
        account.DefaultPackageWeightKg = model.DefaultPackageWeightKg;
        account.DefaultPackageLengthCm = model.DefaultPackageLengthCm;
        account.DefaultPackageWidthCm = model.DefaultPackageWidthCm;
        account.DefaultPackageHeightCm = model.DefaultPackageHeightCm;
        account.ResponsiblePersonId = string.IsNullOrWhiteSpace(model.ResponsiblePersonId) ? null : model.ResponsiblePersonId.Trim();
        account.ManufacturerId = string.IsNullOrWhiteSpace(model.ManufacturerId) ? null : model.ManufacturerId.Trim();

        //products
        account.UploadPrices = model.UploadPrices;
        // Markup and quantity values are copied as posted; this method does no range checks on
        // them.
        account.PriceMarkupPercent = model.PriceMarkupPercent;
        account.UploadQuantities = model.UploadQuantities;
        account.QuantityReserve = model.QuantityReserve;
        account.MaxQuantity = model.MaxQuantity;
        account.DefaultQuantity = model.DefaultQuantity;

        //orders
        account.ImportOrders = model.ImportOrders;
        //a blank date keeps the already established start (or now, on first use)
        account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : (account.ImportOrdersFromUtc ?? DateTime.UtcNow);
        // A blank ImportOrdersFrom keeps the stored start date, or uses now when none is stored.
        account.ImportFbtOrders = model.ImportFbtOrders;
        account.UseOneCustomerForAllOrders = model.UseOneCustomerForAllOrders;
        // A blank email falls back to the default virtual customer email, so the stored value is
        // never blank.
        account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail)
            ? TikTokShopDefaults.DefaultVirtualCustomerEmail : model.VirtualCustomerEmail.Trim();
        account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
        //cancellations
        account.AcceptCancellationRequests = model.AcceptCancellationRequests;
        account.CancelOnTikTokShop = model.CancelOnTikTokShop;
        // A blank reason falls back to the default. Otherwise the reason is trimmed and cut to 100
        // characters.
        account.CancellationReason = string.IsNullOrWhiteSpace(model.CancellationReason)
            ? TikTokShopDefaults.DefaultCancellationReason
            : CommonHelper.EnsureMaximumLength(model.CancellationReason.Trim(), 100);

        //tracking
        account.UploadTracking = model.UploadTracking;
        account.DefaultShippingProvider = string.IsNullOrWhiteSpace(model.DefaultShippingProvider) ? null : model.DefaultShippingProvider.Trim();
        // A null mapping is stored as an empty string, unlike the null used for
        // DefaultShippingProvider above.
        account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;

        // SaveAccountAsync uses this to clear the account cache. Create ignores it.
        return appChanged;
    }

    /// <summary>
    /// Maps the model to the account and persists it, re-selecting the shop when requested.
    /// </summary>
    protected async Task SaveAccountAsync(AccountModel model, TikTokShopAccount account)
    {
        // When the app key or secret changed, the tokens were already cleared during mapping, and
        // here the account's cached data is dropped too.
        if (await MapModelToAccountAsync(model, account))
            await _tikTokShopManager.ClearAccountCacheAsync(account);

        // The account is saved first. The shop switch below runs after that, and only when
        // HasCredentials passes for the account.
        await _accountService.UpdateAccountAsync(account);

        // The posted shop id is trimmed for this comparison, which is case-sensitive and
        // culture-invariant. An unchanged or blank shop id skips the call.
        if (!string.IsNullOrWhiteSpace(model.ShopId)
            && !string.Equals(model.ShopId.Trim(), account.ShopId, StringComparison.InvariantCulture)
            && TikTokShopAccountService.HasCredentials(account))
        {
            // A non-empty return value is a problem message. It is shown as an error, but the save
            // above has already happened.
            var warning = await _tikTokShopManager.RefreshAuthorizedShopAsync(model.ShopId, account);
            if (!string.IsNullOrEmpty(warning))
                _notificationService.ErrorNotification(warning);
        }
    }

    /// <summary>
    /// Tests the stored connection and renders the result as notifications.
    /// </summary>
    protected async Task TestConnectionAsync(TikTokShopAccount account)
    {
        // ConnectAsync returns an object with either an Error or the shop name, region,
        // refresh-token expiry and warnings.
        var result = await _tikTokShopManager.ConnectAsync(account);

        // On failure, only the error is shown. Warnings are skipped, and so is the success
        // message.
        if (!string.IsNullOrEmpty(result.Error))
        {
            _notificationService.ErrorNotification(
                string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Connection.Failed"), result.Error));
            return;
        }

        // The refresh-token expiry is shown as a short date in the user's time zone, or "-" when
        // unknown.
        var validUntil = result.RefreshTokenExpiresOnUtc.HasValue
            ? (await _dateTimeHelper.ConvertToUserTimeAsync(result.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc)).ToShortDateString()
            : "-";

        // The localized text takes the shop name, region and expiry date as placeholders {0}, {1}
        // and {2}.
        _notificationService.SuccessNotification(string.Format(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Connection.Succeeded"),
            result.ShopName, result.Region, validUntil));

        // Each warning becomes its own notification after the success message.
        foreach (var warning in result.Warnings)
            _notificationService.WarningNotification(warning);
    }

    /// <summary>
    /// Creates the notification for an account that could not be found.
    /// </summary>
    protected async Task<IActionResult> AccountNotFoundAsync()
    {
        // AJAX actions use this JSON reply with success false. Page actions redirect to the list
        // for a missing account instead.
        var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.NotFound");
        return Json(new { success = false, message });
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        var searchModel = new AccountSearchModel();
        // This sets the grid's page size on the search model before the empty list view is shown.
        searchModel.SetGridPageSize();
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/List.cshtml", searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
    {
        // All accounts are loaded and then paged with the search model's page index and size.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToPagedList(searchModel);
        // An account whose store id is not in this dictionary gets a null StoreName through
        // GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // The status counts for all accounts are loaded once and filtered per row, so no per-row
        // query is needed.
        var counts = await _listingService.GetStatusCountsAsync();

        var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () =>
        {
            return accounts.SelectAwait(async account =>
            {
                var listingCounts = new List<string>();
                // Each account's counts are sorted by status and formatted as "label: count". Two
                // statuses with 3 and 1 listings give "<label>: 3, <label>: 1".
                foreach (var statusCount in counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.Status))
                    listingCounts.Add(string.Format("{0}: {1}", await _localizationService.GetLocalizedEnumAsync(statusCount.Status), statusCount.Count));

                var (connectionState, connectionStateCss) = await _modelFactory.GetConnectionStateAsync(account);

                // ShopDisplay is null when no shop name is stored, and "name (region)" otherwise.
                return new AccountModel
                {
                    Id = account.Id,
                    Name = account.Name,
                    Active = account.Active,
                    StoreName = stores.GetValueOrDefault(account.StoreId),
                    ShopDisplay = string.IsNullOrEmpty(account.ShopName) ? null : $"{account.ShopName} ({account.Region})",
                    ConnectionState = connectionState,
                    ConnectionStateCss = connectionStateCss,
                    ListingMode = await _localizationService.GetLocalizedEnumAsync(account.ListingMode),
                    ListingCounts = string.Join(", ", listingCounts),
                    ImportOrders = account.ImportOrders,
                    LastOrdersSync = account.LastOrdersSyncUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc) : null,
                    DisplayOrder = account.DisplayOrder
                };
            });
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // StoreId starts at the first store's id, or 0 when there are no stores.
        var stores = await _storeService.GetAllStoresAsync();
        // These defaults set the starting values of the create form. saved is false, so no shop,
        // warehouse or connection data is loaded for this unsaved entity.
        var model = await PrepareModelAsync(new TikTokShopAccount
        {
            Active = true,
            StoreId = stores.FirstOrDefault()?.Id ?? 0,
            ListingMode = ListingMode.Manual,
            ProductKey = ProductKey.Sku,
            IncludeDescription = true,
            DefaultPackageWeightKg = 0.5m,
            UploadPrices = true,
            UploadQuantities = true,
            ImportOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow,
            ImportFbtOrders = false,
            UseOneCustomerForAllOrders = true,
            VirtualCustomerEmail = TikTokShopDefaults.DefaultVirtualCustomerEmail,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
            AcceptCancellationRequests = true,
            CancelOnTikTokShop = true,
            CancellationReason = TikTokShopDefaults.DefaultCancellationReason,
            UploadTracking = true
        }, false);

        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/Create.cshtml", model);
    }

    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(AccountModel model, bool continueEditing)
    {
        // A store id that does not resolve to a store adds a model error on the StoreId field.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError(nameof(AccountModel.StoreId), await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Fields.Store.Required"));

        if (!ModelState.IsValid)
        {
            // Lists are not posted back, so they are rebuilt, with a null account, while the
            // posted values stay in the model.
            await PrepareReadOnlyValuesAsync(model, null);
            await PrepareListsAsync(model, null);
            return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/Create.cshtml", model);
        }

        var now = DateTime.UtcNow;
        // Both timestamps start at the same UTC moment. The credential-change result of the
        // mapping is ignored here.
        var account = new TikTokShopAccount { CreatedOnUtc = now, UpdatedOnUtc = now };
        await MapModelToAccountAsync(model, account);
        await _accountService.InsertAccountAsync(account);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Added"));

        // The redirect uses the Id assigned by the insert.
        return continueEditing ? RedirectToAction(nameof(Edit), new { id = account.Id }) : RedirectToAction(nameof(List));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        // An unknown id redirects to the list without a notification.
        if (account == null)
            return RedirectToAction(nameof(List));

        var model = await PrepareModelAsync(account, true);
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/Edit.cshtml", model);
    }

    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // The stored entity is loaded first, so the validity and credential checks compare against
        // saved values.
        var account = await _accountService.GetAccountByIdAsync(model.Id);
        if (account == null)
            return RedirectToAction(nameof(List));

        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError(nameof(AccountModel.StoreId), await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Fields.Store.Required"));

        if (!ModelState.IsValid)
        {
            // The lists and read-only values come from the stored account, while the posted
            // editable values are kept for correction.
            await PrepareReadOnlyValuesAsync(model, account);
            await PrepareListsAsync(model, account);
            return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/Edit.cshtml", model);
        }

        // This saves and may switch the shop. A shop warning from it appears next to the success
        // message below.
        await SaveAccountAsync(model, account);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Updated"));

        // The test button is found in the raw form. The test runs after the save, so it uses the
        // values just saved, and it always returns to the edit page, whatever continueEditing is.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction(nameof(Edit), new { id = account.Id });
        }

        return continueEditing ? RedirectToAction(nameof(Edit), new { id = account.Id }) : RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Connect(AccountModel model)
    {
        var account = await _accountService.GetAccountByIdAsync(model.Id);
        if (account == null)
            return RedirectToAction(nameof(List));

        // Connect runs the same validation as Edit and returns the edit view when it fails.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError(nameof(AccountModel.StoreId), await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Fields.Store.Required"));

        if (!ModelState.IsValid)
        {
            await PrepareReadOnlyValuesAsync(model, account);
            await PrepareListsAsync(model, account);
            return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopAccount/Edit.cshtml", model);
        }

        // The form is saved before authorization starts, so newly typed keys are used.
        await SaveAccountAsync(model, account);

        // The check runs on the saved entity, after the blank-secret rule has kept any stored
        // secret.
        if (!TikTokShopAccountService.HasAppKeys(account))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.AppKeysRequired"));
            return RedirectToAction(nameof(Edit), new { id = account.Id });
        }

        // The browser is sent to the returned authorization URL.
        var authorizationUrl = await _tikTokShopManager.StartAuthorizationAsync(account);
        return Redirect(authorizationUrl);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return RedirectToAction(nameof(List));

        // Tokens and cached data are cleared before the record is deleted.
        TikTokShopHttpClient.ClearTokens(account);
        await _tikTokShopManager.ClearAccountCacheAsync(account);
        await _accountService.DeleteAccountAsync(account);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Deleted"));

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExchangeCode(int id, string code)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return await AccountNotFoundAsync();

        if (string.IsNullOrWhiteSpace(code))
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Authorization.CodeRequired") });

        // The key and secret are checked here directly rather than through HasAppKeys.
        if (string.IsNullOrWhiteSpace(account.AppKey) || string.IsNullOrWhiteSpace(account.AppSecret))
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.AppKeysRequired") });

        // A failed exchange returns the localized message with the error, and no connection test
        // runs.
        var result = await _tikTokShopManager.CompleteAuthorizationAsync(account, code);
        if (!string.IsNullOrEmpty(result.Error))
        {
            var format = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Authorization.Failed");
            return Json(new { success = false, message = string.Format(format, result.Error) });
        }

        // After a successful exchange, a connection test runs, and only its error decides the
        // success flag.
        var test = await _tikTokShopManager.ConnectAsync(account);
        var messages = new List<string>();
        if (!string.IsNullOrEmpty(test.Error))
        {
            messages.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Connection.Failed"), test.Error));
        }
        else
        {
            var validUntil = test.RefreshTokenExpiresOnUtc.HasValue
                ? (await _dateTimeHelper.ConvertToUserTimeAsync(test.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc)).ToShortDateString()
                : "-";

            messages.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Connection.Succeeded"),
                test.ShopName, test.Region, validUntil));
        }

        // Exchange warnings come before test warnings, after the main result line.
        messages.AddRange(result.Warnings);
        messages.AddRange(test.Warnings);

        // All messages are joined with the platform line separator into one message.
        return Json(new { success = string.IsNullOrEmpty(test.Error), message = string.Join(Environment.NewLine, messages) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LoadWarehouses(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return await AccountNotFoundAsync();

        // Unlike form preparation, which only reads the cache, this asks the manager to load the
        // warehouses on request.
        var (warehouses, error) = await _tikTokShopManager.LoadWarehousesAsync(account);
        if (!string.IsNullOrEmpty(error))
        {
            var failedFormat = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Warehouses.LoadFailed");
            return Json(new { success = false, message = string.Format(failedFormat, error) });
        }

        var format = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Warehouses.Loaded");
        // selected returns the stored warehouse id, so the page can keep it selected after it
        // rebuilds the list.
        return Json(new
        {
            success = true,
            message = string.Format(format, warehouses.Count),
            selected = account.WarehouseId,
            warehouses = warehouses.Select(warehouse => new { id = warehouse.Id, name = warehouse.DisplayName })
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SearchBrands(int id, string name)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return await AccountNotFoundAsync();

        // The search name is passed as received and may be null or blank.
        var (brands, error) = await _tikTokShopManager.SearchBrandsAsync(account, name);
        if (!string.IsNullOrEmpty(error))
        {
            var failedFormat = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Brands.SearchFailed");
            return Json(new { success = false, message = string.Format(failedFormat, error) });
        }

        // An empty result still reports success, with a not-found message instead of a count.
        var message = brands.Any()
            ? string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Brands.Found"), brands.Count)
            : await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Brands.NotFound");

        // Each brand label joins name, id and authorization status, for example "Name (123)
        // status".
        return Json(new
        {
            success = true,
            message,
            brands = brands.Select(brand => new { id = brand.Id, name = $"{brand.Name} ({brand.Id}) {brand.AuthorizedStatus}" })
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LoadShippingProviders(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return await AccountNotFoundAsync();

        // Only the rate-limit exception is caught and returned as JSON with its own message. Other
        // exceptions propagate.
        try
        {
            var (names, error) = await _tikTokShopManager.LoadShippingProviderNamesAsync(account);
            // Unlike the other AJAX actions, this error is returned as received, without a
            // localized wrapper.
            if (!string.IsNullOrEmpty(error))
                return Json(new { success = false, message = error });

            var format = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.ShippingProviders.Loaded");
            // The loaded provider names are joined with ", " into the localized message.
            return Json(new { success = true, message = string.Format(format, string.Join(", ", names)) });
        }
        catch (TikTokShopRateLimitException exception)
        {
            return Json(new { success = false, message = exception.Message });
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Disconnect(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return await AccountNotFoundAsync();

        // Success is reported whenever DisconnectAsync returns without throwing.
        await _tikTokShopManager.DisconnectAsync(account);

        var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Disconnected");
        return Json(new { success = true, message });
    }

    #endregion
}
