/*
 * Connects the store to TikTok Shop accounts through a partial class that takes in store, catalog,
 * order and TikTok Shop services. The methods here load plugin settings, check the license through
 * _vsn, pick accounts and confirm they hold an access token, map TikTok SKUs back to store
 * products or attribute combinations, copy an authorized shop onto an account, react to store-side
 * order cancellations, and build the authorization link. The static semaphores and warning map
 * live for the whole process and are shared by every instance. Cancellation state is kept on the
 * TikTok order record: MarkCancelledInNopAsync either queues it as pending or notes that nothing
 * was sent, and FailCancellationAsync marks a failed attempt on that same record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    #region Fields

    protected readonly AddressSettings _addressSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly CustomerSettings _customerSettings;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IAddressService _addressService;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILogger _logger;
    protected readonly IOrderProcessingService _orderProcessingService;
    protected readonly IOrderService _orderService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly ISettingService _settingService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IStateProvinceService _stateProvinceService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IStoreService _storeService;
    protected readonly ITaxService _taxService;
    protected readonly IWebHelper _webHelper;
    protected readonly TaxSettings _taxSettings;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopHttpClient _httpClient;
    protected readonly TikTokShopListingBuilder _listingBuilder;
    protected readonly TikTokShopListingService _listingService;
    protected readonly TikTokShopLogService _logService;
    protected readonly TikTokShopOrderService _tikTokOrderService;
    /// <summary>
    /// Used in CheckLicenseAsync for the license status and the license message text.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    //one run at a time: product linking, listing upload, order import, price and quantity sync
    protected static readonly SemaphoreSlim _linkingSemaphore = new(1, 1);
    /// <summary>
    /// Being static and not keyed by account, each semaphore is shared by every instance, so a run
    /// for one account also holds off a run of the same kind for any other account.
    /// </summary>
    protected static readonly SemaphoreSlim _listingUploadSemaphore = new(1, 1);
    protected static readonly SemaphoreSlim _orderImportSemaphore = new(1, 1);
    protected static readonly SemaphoreSlim _priceQuantitySyncSemaphore = new(1, 1);

    //last refresh-token expiry warning per account
    protected static readonly ConcurrentDictionary<int, DateTime> _refreshTokenWarnings = new();

    //TikTok product statuses whose inventory is sent
    protected static readonly string[] _inventorySyncStatuses = [TikTokShopDefaults.ProductStatusActive, "PENDING", "SELLER_DEACTIVATED"];

    /// <summary>
    /// Accepts a whole string of one or more ASCII letters, digits or hyphens: "AB-123" passes,
    /// while "AB 123" or an empty string fails.
    /// </summary>
    protected static readonly Regex TrackingNumberRegex = new("^[A-Za-z0-9-]+$", RegexOptions.Compiled);

    #endregion

    #region Protected Helper Methods

    /// <summary>
    /// Saves the failed status and error on the record before adding the order note and log entry,
    /// so the failure is kept even if a later step throws; the error is prefixed and cut to 4000
    /// characters, while details go only to the plugin log.
    /// </summary>
    protected virtual async Task FailCancellationAsync(TikTokShopAccount account, TikTokShopOrder record, string error, string? details)
    {
        record.CancellationStatus = TikTokShopDefaults.CancellationFailed;
        record.LastError = CommonHelper.EnsureMaximumLength("Cancellation failed: " + error, 4000);
        await _tikTokOrderService.UpdateAsync(record);
        await AddOrderNoteAsync(record.OrderId, $"TikTok Shop cancellation failed: {error}");
        await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Error, $"TikTok cancellation failed for {record.TikTokOrderId}: {error}", details, record.OrderId, 0, record.TikTokOrderId);
    }

    #endregion

    #region Constructor

    public TikTokShopManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IPictureService pictureService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        ITaxService taxService,
        IWebHelper webHelper,
        TaxSettings taxSettings,
        TikTokShopAccountService accountService,
        TikTokShopHttpClient httpClient,
        TikTokShopListingBuilder listingBuilder,
        TikTokShopListingService listingService,
        TikTokShopLogService logService,
        TikTokShopOrderService tikTokOrderService,
        TestDataPlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _pictureService = pictureService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxService = taxService;
        _webHelper = webHelper;
        _taxSettings = taxSettings;
        _accountService = accountService;
        _httpClient = httpClient;
        _listingBuilder = listingBuilder;
        _listingService = listingService;
        _logService = logService;
        _tikTokOrderService = tikTokOrderService;
        _vsn = vsn;
    }

    #endregion

    #region Messages
    /// <summary>
    /// Loads the settings on every call and writes through the debug logger only when showDebugInfo
    /// is on; otherwise the message is dropped.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        var settings = await LoadSettingsAsync();
        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Every note gets the marketplace prefix and is hidden from the customer.
    /// </summary>
    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = "TikTok Shop marketplace: " + note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
    #endregion

    #region Protected Helper Methods

    /// <summary>
    /// A null result means the license raised no block; Expired or TrialExpired returns the license
    /// message, and any exception during the check returns its message instead, so a failed check
    /// also yields non-null text.
    /// </summary>
    protected async Task<string?> CheckLicenseAsync()
    {
        try
        {
            var result = await _vsn.GetLicenseStatusAsync();
            return result == LicenseStatus.Expired || result == LicenseStatus.TrialExpired ? await _vsn.GetMessageAboutLicenceAsync() : null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// A null or non-positive accountId keeps every account returned by the service, and a positive
    /// one keeps only that Id: 0 gives all, 5 gives only account 5. A null predicate adds no
    /// filter.
    /// </summary>
    protected async Task<IList<TikTokShopAccount>> GetActiveAccountsAsync(int? accountId = null, Func<TikTokShopAccount, bool>? predicate = null)
    {
        return (await _accountService.GetAllAccountsAsync(true)).Where(a => accountId is null or <= 0 || a.Id == accountId).Where(a => predicate == null || predicate(a)).ToList();
    }

    /// <summary>
    /// Returns null when a non-empty access token comes back; otherwise logs the error under the
    /// caller's log type, with no order or product, and returns the same message.
    /// </summary>
    protected async Task<string?> CheckAuthorizationAsync(TikTokShopAccount account, TikTokShopLogType logType)
    {
        var (token, error, _) = await _httpClient.GetAccessTokenAsync(account, null);
        if (!string.IsNullOrEmpty(token)) return null;
        error = $"The {account.Name} account was not authorized. {error}";
        await _logService.LogAsync(account, logType, TikTokShopLogLevel.Error, error, null, 0, 0, null);
        return error;
    }

    /// <summary>
    /// Clamps attempts to 1 through the array length before indexing, so with three delays,
    /// attempts 0 or 1 use the first, 2 the second, and 7 the third.
    /// </summary>
    protected static TimeSpan GetRetryDelay(int attempts) => TikTokShopDefaults.RetryDelays[Math.Clamp(attempts, 1, TikTokShopDefaults.RetryDelays.Length) - 1];
    /// <summary>
    /// Rounds to two places with midpoints away from zero: 1.005 gives 1.01 and -1.005 gives -1.01.
    /// </summary>
    protected static decimal TaxRoundIfNeeded(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    protected static bool Matches(TikTokShopAccount account, AuthorizedShop shop) => TikTokShopProductPayloadBuilder.IdentifiersMatch(shop.Id, shop.Cipher, account.ShopId);
    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50; text
    /// that cannot be parsed, including null, gives 0 rather than an error.
    /// </summary>
    protected static decimal ParseAmount(string value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

    /// <summary>
    /// A null response passes silently; only RateLimited true throws, carrying the response's Error
    /// text.
    /// </summary>
    protected static void ThrowIfRateLimited<T>(TikTokShopResponse<T>? response)
    {
        if (response?.RateLimited == true) throw new TikTokShopRateLimitException(response.Error!);
    }

    /// <summary>
    /// Null, deleted or non-simple products are all rejected.
    /// </summary>
    protected static bool IsValidProduct(Product? product) => product is { Deleted: false, ProductType: ProductType.SimpleProduct };

    /// <summary>
    /// Finds a product by its SKU, including variant keys that carry a combination identifier.
    /// </summary>
    protected virtual async Task<(Product? product, ProductAttributeCombination? combination)> FindProductBySkuAsync(TikTokShopAccount account, string? sku)
    {
        // Trims the SKU and strips the account prefix case-insensitively: with prefix "TT-", "
        // tt-1042 " becomes "1042". A SKU equal to the prefix leaves an empty key and finds
        // nothing.
        var key = sku?.Trim() ?? string.Empty;
        var prefix = account.SkuPrefix?.Trim();
        if (!string.IsNullOrEmpty(prefix) && key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            key = key[prefix.Length..];

        if (string.IsNullOrEmpty(key))
            return (null, null);

        // The whole key is tried first, so a product whose own key looks like "12-34" wins over
        // the combination form below.
        var found = await FindProductByKeyAsync(account, key);
        if (found.Product is not null)
            return found;

        Product? product;

        // Fallback for keys of the form digits-hyphen-digits: "12-34" looks up product key "12"
        // and combination Id 34, and succeeds only when that combination exists and belongs to the
        // found product; any failed step ends in no match.
        var match = Regex.Match(key, @"^(?<p>\d+)-(?<c>\d+)$");
        if (match.Success
            && int.TryParse(match.Groups["c"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var combinationId)
            && (product = (await FindProductByKeyAsync(account, match.Groups["p"].Value)).Product) is not null
            && await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId) is { } combination
            && combination.ProductId == product.Id)
            return (product, combination);

        return (null, null);
    }

    #endregion

    protected static void ApplyShop(TikTokShopAccount account, AuthorizedShop shop)
    {
        // Compared before ShopId is overwritten, so the flag reflects whether a different shop was
        // authorized.
        var shopChanged = !string.Equals(account.ShopId, shop.Id, StringComparison.InvariantCulture);
        account.ShopId = CommonHelper.EnsureMaximumLength(shop.Id, 50);
        account.ShopCipher = CommonHelper.EnsureMaximumLength(shop.Cipher, 100);
        account.ShopCode = CommonHelper.EnsureMaximumLength(shop.Code, 50);
        account.ShopName = CommonHelper.EnsureMaximumLength(shop.Name, 400);
        // Region is trimmed, upper-cased and cut to two characters, so " us" is stored as "US".
        account.Region = CommonHelper.EnsureMaximumLength(shop.Region?.Trim().ToUpperInvariant(), 2);
        account.SellerType = CommonHelper.EnsureMaximumLength(shop.SellerType, 20);
        // The category version is reset when the shop changes or none is stored, taking the
        // region's default or, for an unknown region, the global version.
        if (shopChanged || string.IsNullOrWhiteSpace(account.CategoryVersion))
            account.CategoryVersion = TikTokShopDefaults.GetRegion(account.Region)?.CategoryVersion ?? TikTokShopDefaults.GlobalCategoryVersion;

        if (!shopChanged) return;

        // A warehouse chosen under a previous shop id is cleared so it is not kept for the new
        // shop.
        account.WarehouseId = null;
        account.WarehouseName = null;
    }

    #region Public Methods

    public virtual async Task MarkCancelledInNopAsync(Order order)
    {
        var record = await _tikTokOrderService.GetByOrderIdAsync(order.Id);
        // Nothing happens for orders without a TikTok record or ones TikTok already reports as
        // cancelled (compared case-insensitively).
        if (record is null || string.Equals(record.TikTokStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase))
            return;

        // A cancelled order no longer needs tracking, whichever branch follows.
        record.TrackingStatus = TikTokShopTrackingStatus.NotRequired;
        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        var notShipped = order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.NotYetShipped;
        // A cancellation is queued only when the account exists and allows it, the order has not
        // started shipping, and no cancellation status is set yet, so an earlier pending, sent or
        // failed status is never queued again.
        if ((account?.CancelOnTikTokShop ?? false) && notShipped && string.IsNullOrEmpty(record.CancellationStatus))
        {
            record.CancellationStatus = TikTokShopDefaults.CancellationPending;
            await _tikTokOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(order.Id, "TikTok Shop cancellation queued.");
            return;
        }

        // Saves the tracking change even when no cancellation is queued.
        await _tikTokOrderService.UpdateAsync(record);
        // Approved or sent cancellations are already handled on TikTok Shop, so no warning is
        // needed; any other state, including failed or none, gets a note and a warning.
        if (record.CancellationStatus == TikTokShopDefaults.CancellationApproved || record.CancellationStatus == TikTokShopDefaults.CancellationSent)
            return;

        await AddOrderNoteAsync(order.Id, $"TikTok order {record.TikTokOrderId} was not cancelled on TikTok Shop.");
        await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Warning,
            $"Order {order.CustomOrderNumber} was cancelled in the store, but TikTok order {record.TikTokOrderId} was not cancelled on TikTok Shop.",
            null, order.Id, 0, record.TikTokOrderId);
    }

    public virtual async Task<TikTokShopMarketplaceSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<TikTokShopMarketplaceSettings>();
    }

    /// <summary>
    /// Builds the state as the account Id, a dot and 32 lowercase hex characters from 16 random
    /// bytes, for example "7." followed by the hex for account 7. It saves the state and its
    /// creation time before returning, so the returned URL carries the value now stored on the
    /// account.
    /// </summary>
    public virtual async Task<string> StartAuthorizationAsync(TikTokShopAccount account)
    {
        ArgumentNullException.ThrowIfNull(account, nameof(account));
        account.OAuthState = $"{account.Id.ToString(CultureInfo.InvariantCulture)}.{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()}";
        account.OAuthStateCreatedUtc = DateTime.UtcNow;
        await _accountService.UpdateAccountAsync(account);
        await _logService.LogAsync(account, TikTokShopLogType.AuthorizationStart, TikTokShopLogLevel.Information, $"TikTok Shop authorization started with API key {account.AppKey} and service ID {account.ServiceId}");
        // The authorize URL depends on UseUsPartnerCenter; a null ServiceId is sent as an empty
        // value, and both query values are trimmed or escaped as shown.
        return $"{TikTokShopDefaults.GetAuthorizeUrl(account.UseUsPartnerCenter)}?service_id={Uri.EscapeDataString(account.ServiceId?.Trim() ?? string.Empty)}&state={Uri.EscapeDataString(account.OAuthState)}";
    }

    #endregion
}
