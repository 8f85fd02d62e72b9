using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents plugin constants
/// </summary>
public class TikTokShopDefaults
{
    #region Plugin

    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.Marketplace.TikTokShop";

    /// <summary>
    /// Gets the locale resource prefix
    /// </summary>
    public static string ResourcePrefix => "MelveVo.TikTokShop.";

    /// <summary>
    /// Gets the name of the configure plugin route
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.Marketplace.TikTokShop.Configure";

    /// <summary>
    /// Gets the name of the OAuth redirect endpoint route
    /// </summary>
    public static string AuthCallbackRouteName => "MelveVo.Marketplace.TikTokShop.Callback";

    /// <summary>
    /// Gets the path of the OAuth redirect endpoint
    /// </summary>
    public static string AuthCallbackPath => "/marketplace/tiktok/callback";

    /// <summary>
    /// Import orders task (system name, description, period in seconds)
    /// </summary>
    public static (string SystemName, string Description, int Seconds) ImportOrdersTask
        => ($"{SystemName}.ImportOrders",
            "Import TikTok Shop orders (MelveVo.Marketplace.TikTokShop)", 600);

    /// <summary>
    /// Send tracking task
    /// </summary>
    public static (string SystemName, string Description, int Seconds) SendTrackingTask
        => ($"{SystemName}.SendTracking",
            "Send TikTok Shop tracking numbers (MelveVo.Marketplace.TikTokShop)", 600);

    /// <summary>
    /// Upload listings task
    /// </summary>
    public static (string SystemName, string Description, int Seconds) UploadListingsTask
        => ($"{SystemName}.UploadListings",
            "Upload products to TikTok Shop (MelveVo.Marketplace.TikTokShop)", 1800);

    /// <summary>
    /// Sync price and quantity task
    /// </summary>
    public static (string SystemName, string Description, int Seconds) SyncPriceQuantityTask
        => ($"{SystemName}.SyncPriceQuantity",
            "Synchronize TikTok Shop prices and quantities (MelveVo.Marketplace.TikTokShop)", 900);

    /// <summary>
    /// Payment method system name
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Shipping rate computation method system name
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    #endregion

    #region Api

    /// <summary>
    /// Open API host (all regions)
    /// </summary>
    public static string ApiHost => "https://open-api.tiktokglobalshop.com";

    /// <summary>
    /// Token exchange path
    /// </summary>
    public static string TokenUrl => "/api/v2/token/get";

    /// <summary>
    /// Refresh token path
    /// </summary>
    public static string RefreshUrl => "/api/v2/token/refresh";

    /// <summary>
    /// Returns the seller authorization page URL: US sellers use the US Partner Center
    /// </summary>
    public static string GetAuthorizeUrl(bool useUsPartnerCenter)
        => useUsPartnerCenter
            ? "https://services.us.tiktokshop.com/open/authorize"
            : "https://services.tiktokshop.com/open/authorize";

    /// <summary>
    /// User-Agent header carrying the plugin version and platform marker
    /// </summary>
    public static string UserAgent => string.Format(CultureInfo.InvariantCulture, "{0}/{1:0.##} ({2})",
        SystemName, 1M, "NOPCOMMERCE-4");

    /// <summary>
    /// Header carrying the access_token on signed calls
    /// </summary>
    public static string AccessTokenHeader => "x-tts-access-token";

    /// <summary>
    /// Query parameter carrying the app key
    /// </summary>
    public static string AppKeyParameter => "app_key";

    /// <summary>
    /// Token query parameter carrying the app secret
    /// </summary>
    public static string TokenAppSecret => "app_secret";

    /// <summary>
    /// Token query parameter carrying the authorization code
    /// </summary>
    public static string AuthorizationCode => "auth_code";

    /// <summary>
    /// Token query parameter carrying the grant type
    /// </summary>
    public static string GrantType => "grant_type";

    /// <summary>
    /// Grant type of the code exchange
    /// </summary>
    public static string GrantTypeAuthorizedCode => "authorized_code";

    /// <summary>
    /// Grant type of the token refresh
    /// </summary>
    public static string GrantTypeRefreshToken => "refresh_token";

    /// <summary>
    /// Token query parameter carrying the refresh token
    /// </summary>
    public static string RefreshTokenParameter => "refresh_token";

    /// <summary>
    /// Query parameter carrying the Unix time of the request
    /// </summary>
    public static string TimestampParameter => "timestamp";

    /// <summary>
    /// Query parameter carrying the shop cipher
    /// </summary>
    public static string ShopCipherParameter => "shop_cipher";

    /// <summary>
    /// Query parameter carrying the signature
    /// </summary>
    public static string SignParameter => "sign";

    /// <summary>
    /// Query parameter carrying the category tree version
    /// </summary>
    public static string CategoryVersionParameter => "category_version";

    /// <summary>
    /// Query parameter carrying the locale
    /// </summary>
    public static string LocaleParameter => "locale";

    /// <summary>
    /// Query parameter carrying the search keyword
    /// </summary>
    public static string KeywordParameter => "keyword";

    /// <summary>
    /// Query parameter carrying the brand name
    /// </summary>
    public static string BrandNameParameter => "brand_name";

    /// <summary>
    /// Query parameter carrying the category ID
    /// </summary>
    public static string CategoryIdParameter => "category_id";

    /// <summary>
    /// Query parameter carrying the page size
    /// </summary>
    public static string PageSizeParameter => "page_size";

    /// <summary>
    /// Query parameter carrying the brand page size
    /// </summary>
    public static string BrandsPageSizeParameter => "page_size";

    /// <summary>
    /// Query parameter carrying the order page size
    /// </summary>
    public static string OrdersPageSizeParameter => "page_size";

    /// <summary>
    /// Query parameter carrying the next page token
    /// </summary>
    public static string NextPageTokenParameter => "page_token";

    /// <summary>
    /// Query parameter carrying the sort field
    /// </summary>
    public static string SortFieldParameter => "sort_field";

    /// <summary>
    /// Query parameter carrying the sort order
    /// </summary>
    public static string SortOrderParameter => "sort_order";

    /// <summary>
    /// Query parameter carrying the order IDs
    /// </summary>
    public static string OrderIdsParameter => "ids";

    /// <summary>
    /// Query parameter carrying the role that asked for the cancellation
    /// </summary>
    public static string CancellationRoleParameter => "role";

    /// <summary>
    /// Query parameter carrying the after-sale request type
    /// </summary>
    public static string AftersaleTypeParameter => "aftersale_type";

    /// <summary>
    /// Sort field: creation time
    /// </summary>
    public static string CreateTime => "create_time";

    /// <summary>
    /// Sort order: descending
    /// </summary>
    public static string Descending => "DESC";

    /// <summary>
    /// Role: seller
    /// </summary>
    public static string Seller => "SELLER";

    /// <summary>
    /// Per-attempt request timeout
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// Maximum attempts per request
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Maximum single retry delay
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Force a refresh this close to the access token expiry
    /// </summary>
    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromHours(24);

    /// <summary>
    /// Days before the refresh token expiry at which the account gets a warning
    /// </summary>
    public static int RefreshTokenWarningDays => 30;

    /// <summary>
    /// How long an OAuth state nonce stays valid
    /// </summary>
    public static TimeSpan OAuthStateLifetime => TimeSpan.FromMinutes(15);

    /// <summary>
    /// Longest API message kept in the log
    /// </summary>
    public static int MaxLoggedBodyLength => 100_000;

    /// <summary>
    /// Error code meaning the account must authorize again
    /// </summary>
    public static string ReauthorizeErrorCode => "105004";
    /// <summary>Global API rate limit reached</summary>
    public static int RateLimitErrorCode => 36009002;
    /// <summary>Access token expired</summary>
    public static int ExpiredTokenErrorCode => 105002;
    /// <summary>Product is in the wrong status for the called operation</summary>
    public static int ProductStatusNotAvailableErrorCode => 12052901;
    /// <summary>Product does not support the market region</summary>
    public static int RegionNotSupportedErrorCode => 21008106;
    /// <summary>Order already has an aftersale request</summary>
    public static int AfterSaleRequestErrorCode => 21011007;
    /// <summary>Fulfilled by TikTok delivery options cannot be locked through the API</summary>
    public static int DeliveryOptionFulfilledByTikTokErrorCode => 21008117;

    /// <summary>
    /// Authorized shops path
    /// </summary>
    public static string AuthorizedShopsPath => "";

    /// <summary>
    /// Listing prerequisites path
    /// </summary>
    public static string PrerequisitesPath => "";

    /// <summary>
    /// Categories path
    /// </summary>
    public static string CategoriesPath => "";

    /// <summary>
    /// Brands path
    /// </summary>
    public static string BrandsPath => "";

    /// <summary>
    /// Image upload path
    /// </summary>
    public static string ImageUploadPath => "";

    /// <summary>
    /// Products path
    /// </summary>
    public static string ProductsPath => "";

    /// <summary>
    /// Edit product path
    /// </summary>
    public static string EditProductPath => "";

    /// <summary>
    /// Search products path
    /// </summary>
    public static string SearchProductsPath => "";

    /// <summary>
    /// Search orders path
    /// </summary>
    public static string SearchOrdersPath => "";

    /// <summary>
    /// Order detail path
    /// </summary>
    public static string OrderDetailPath => "";

    /// <summary>
    /// Fulfillment path
    /// </summary>
    public static string FulfillmentPath => "";

    /// <summary>
    /// Warehouses path
    /// </summary>
    public static string WarehousesPath => "";

    /// <summary>
    /// Delivery options path
    /// </summary>
    public static string DeliveryOptionsPath => "";

    /// <summary>
    /// Cancellations path
    /// </summary>
    public static string CancellationsPath => "";

    /// <summary>
    /// Search cancellations path
    /// </summary>
    public static string SearchCancellationsPath => "";

    /// <summary>
    /// Approve cancellation path
    /// </summary>
    public static string ApproveCancellationPath => "";

    /// <summary>
    /// Aftersale orders path
    /// </summary>
    public static string AftersaleOrdersPath => "";

    /// <summary>
    /// Scopes the application requires
    /// </summary>
    public static string[] RequiredScopes { get; } =
    [
        "seller.authorization.info",
        "seller.product.basic.info",
        "seller.product.price",
        "seller.order.info",
        "seller.delivery.status",
        "seller.logistics.info",
        "seller.aftersale.basic",
        "seller.product.performance",
        "seller.fulfillment.basic"
    ];

    /// <summary>
    /// Error codes telling the seller that scopes are missing
    /// </summary>
    public static int[] ScopeErrorCodes { get; } = [105005, 36009033];

    /// <summary>
    /// Error codes telling the categories/attributes cache is outdated
    /// </summary>
    public static int[] CategoryVersionErrorCodes { get; } = [12052217, 12052230];

    /// <summary>
    /// Error codes telling the product was not found
    /// </summary>
    public static int[] ProductNotFoundErrorCodes { get; } = [12052260, 12052032, 12019150];

    /// <summary>
    /// Error codes of listing failures that may be retried
    /// </summary>
    public static int[] RetryableListingErrorCodes { get; } = [12052093, 12052109, 36009002, 36009003, 12001000];

    /// <summary>
    /// Error codes telling the price cannot be changed
    /// </summary>
    public static int[] PriceLockedErrorCodes { get; } = [12052038, 12019045];

    /// <summary>
    /// Error codes telling the order is already shipped
    /// </summary>
    public static int[] AlreadyShippedErrorCodes { get; } = [21011006, 21011020, 21011040, 21008099, 11006021, 21042056];

    /// <summary>
    /// Error codes telling the tracking number does not match the already confirmed delivery
    /// </summary>
    public static int[] TrackingMismatchErrorCodes { get; } = [11028006, 21004015, 21011022, 21004012];

    /// <summary>
    /// Error codes telling a picture was declined
    /// </summary>
    public static int[] PictureDeclinedErrorCodes { get; } = [12038014, 12052301];

    /// <summary>
    /// Delays between retries of failed operations
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    ];

    #endregion

    #region Remote data

    /// <summary>
    /// Key of the category tree cache
    /// </summary>
    public static CacheKey CategoriesCacheKey => new($"{CacheKeyPrefix}.categories.{{0}}:{{1}}");

    /// <summary>
    /// Key of a category's attributes cache
    /// </summary>
    public static CacheKey AttributesCacheKey => new($"{CacheKeyPrefix}.attributes.{{0}}:{{1}}");

    /// <summary>
    /// Key of a category's listing rules cache
    /// </summary>
    public static CacheKey RulesCacheKey => new($"{CacheKeyPrefix}.rules.{{0}}:{{1}}");

    /// <summary>
    /// Key of a category's brand cache
    /// </summary>
    public static CacheKey BrandsCacheKey => new($"{CacheKeyPrefix}.brands.{{0}}:{{1}}");

    /// <summary>
    /// Key of the delivery service providers cache
    /// </summary>
    public static CacheKey ProvidersCacheKey => new($"{CacheKeyPrefix}.providers.{{0}}:{{1}}");

    /// <summary>
    /// Key of the warehouses cache
    /// </summary>
    public static CacheKey WarehousesCacheKey => new($"{CacheKeyPrefix}.warehouses.{{0}}");

    /// <summary>
    /// Key of the authorized shops cache
    /// </summary>
    public static CacheKey ShopsCacheKey => new($"{CacheKeyPrefix}.shops.{{0}}");

    /// <summary>
    /// Catalog cache time in minutes
    /// </summary>
    public static int CatalogCacheTime => 1440;

    /// <summary>
    /// Brand list cache time in minutes
    /// </summary>
    public static int BrandCacheTime => 60;

    /// <summary>
    /// Cache key prefix
    /// </summary>
    public static string CacheKeyPrefix => $"{SystemName}.";

    /// <summary>
    /// Supported regions
    /// </summary>
    public static IReadOnlyList<TikTokShopRegionInfo> Regions { get; } =
    [
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 7600M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 5600M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 6300M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 0.01M, 0M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.MarkPackageAsShipped, "", 1M, 500000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 0.5M, 10000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 1M, 50000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 100M, 100000000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 0.01M, 320000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 0.01M, 400000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 0.01M, 10000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 30M, 260000M),
        new TikTokShopRegionInfo("", "", "", "", "", TikTokShopShipFlow.ShipPackage, "", 1M, 180000000M)
    ];

    /// <summary>
    /// Currencies of regions that are not fully supported
    /// </summary>
    public static IReadOnlyDictionary<string, string> OtherRegionCurrencies { get; } =
        new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            [""] = "",
            [""] = "",
            [""] = "",
            [""] = ""
        };

    /// <summary>
    /// Regions where packages are marked as shipped
    /// </summary>
    public static string[] MarkPackageAsShippedRegions { get; } = ["", "", "", "", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Regions with strict SKU code rules
    /// </summary>
    public static string[] StrictSkuRegions { get; } = ["", "", "", "", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Regions that allow short product names
    /// </summary>
    public static string[] ShortTitleRegions { get; } = ["", "", "", "", "", "", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Regions with the larger SKU count limit
    /// </summary>
    public static string[] LargeSkuRegions { get; } = ["", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Looks up a region by its code; returns null when the code is empty. Unknown codes get
    /// a region that is not fully supported.
    /// </summary>
    public static TikTokShopRegionInfo GetRegion(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim().ToUpperInvariant();
        var supported = Regions.FirstOrDefault(item =>
            item.Code.Equals(code, StringComparison.InvariantCultureIgnoreCase));
        if (supported is not null)
            return supported;

        var currency = OtherRegionCurrencies.TryGetValue(code, out var knownCurrency)
            ? knownCurrency
            : "USD";
        return new TikTokShopRegionInfo(code, code, currency, "en", null,
            TikTokShopShipFlow.MarkPackageAsShipped, null, 0.01M, 0)
        {
            IsFullySupported = false
        };
    }

    #endregion

    #region Listings

    /// <summary>
    /// Listing save mode
    /// </summary>
    public static string SaveModeListing => "LISTING";

    /// <summary>
    /// Image usage case of main product images
    /// </summary>
    public static string MainImageUseCase => "MAIN_IMAGE";

    /// <summary>
    /// TikTok product status of live products
    /// </summary>
    public static string ProductStatusActive => "ACTIVATE";

    /// <summary>
    /// TikTok product status of draft products
    /// </summary>
    public static string ProductStatusDraft => "DRAFT";

    /// <summary>
    /// Brand authorization status: authorized
    /// </summary>
    public static string BrandStatusApproved => "AUTHORIZED";

    /// <summary>
    /// Brand status: available
    /// </summary>
    public static string BrandStatusActive => "AVAILABLE";

    /// <summary>
    /// Brand authorization status of brands usable without authorization unless they are T1 brands
    /// </summary>
    public static string BrandStatusPreApproved => "UNAUTHORIZED";

    /// <summary>
    /// Prefix of the SKU given to a linked TikTok product that has no seller SKU
    /// </summary>
    public static string SkuPrefix => "TTS-";

    /// <summary>
    /// Reason a product without pictures is not listed
    /// </summary>
    public static string MissingPictureReason => "Product has no picture";

    /// <summary>
    /// Reason a product without a TikTok category is not listed
    /// </summary>
    public static string MissingCategoryReason => "No TikTok category is mapped for the product";

    /// <summary>
    /// Category tree version: the global tree, used when the region names none
    /// </summary>
    public static string GlobalCategoryVersion => "v1";

    /// <summary>
    /// Category tree version: the three-level tree
    /// </summary>
    public static string ThreeLevelCategoryVersion => "v2";

    /// <summary>
    /// Warehouse type of warehouses products are sold from
    /// </summary>
    public static string WarehouseTypeSalesWarehouse => "SALES_WAREHOUSE";

    /// <summary>
    /// The only weight unit of the plugin (kg)
    /// </summary>
    public static string WeightUnit => "KILOGRAM";

    /// <summary>
    /// The only dimension unit of the plugin (cm)
    /// </summary>
    public static string DimensionUnit => "CENTIMETER";

    /// <summary>
    /// Attribute type of common attributes
    /// </summary>
    public static string ProductPropertyType => "PRODUCT_PROPERTY";

    /// <summary>
    /// Attribute type of sales attributes
    /// </summary>
    public static string SalesPropertyType => "SALES_ATTRIBUTE";

    /// <summary>
    /// Category status value meaning available
    /// </summary>
    public static string AvailableCategoryStatus => "AVAILABLE";

    /// <summary>
    /// Value sent for a sales attribute without a value
    /// </summary>
    public static string MissingSalesAttributeValue => "missing_value";

    #endregion

    #region Limits

    /// <summary>
    /// Maximum characters of a product name
    /// </summary>
    public static int MaxTitleLength => 255;

    /// <summary>
    /// Minimum characters of a product name outside the short-title regions
    /// </summary>
    public static int MinTitleLengthOtherRegions => 25;

    /// <summary>
    /// Maximum characters of a product description
    /// </summary>
    public static int MaxDescriptionLength => 10_000;

    /// <summary>
    /// Maximum number of main product pictures
    /// </summary>
    public static int MaxMainImages => 9;

    /// <summary>
    /// Minimum width and height of an image, in pixels
    /// </summary>
    public static int MinImageSize => 300;

    /// <summary>
    /// Maximum number of sales attributes per category
    /// </summary>
    public static int MaxSalesAttributes => 3;

    /// <summary>
    /// Maximum characters of a sales attribute name
    /// </summary>
    public static int MaxSalesAttributeNameLength => 20;

    /// <summary>
    /// Maximum characters of a sales attribute value
    /// </summary>
    public static int MaxSalesAttributeValueLength => 50;

    /// <summary>
    /// Maximum characters of a product attribute custom value
    /// </summary>
    public static int MaxProductAttributeValueLength => 2_000;

    /// <summary>
    /// Maximum SKU count of the larger regions
    /// </summary>
    public static int MaxSkusLarge => 300;

    /// <summary>
    /// Maximum SKU count of the other regions
    /// </summary>
    public static int MaxSkusSmall => 100;

    /// <summary>
    /// Maximum quantity of a SKU
    /// </summary>
    public static int MaxQuantity => 99_999;

    /// <summary>
    /// Maximum characters of a seller SKU code
    /// </summary>
    public static int MaxSkuLength => 50;

    /// <summary>
    /// Minimum SKU code length in the strict SKU regions
    /// </summary>
    public static int MinStrictSkuLength => 6;

    /// <summary>
    /// Maximum IDs in one get/edit request
    /// </summary>
    public static int MaxBatchIds => 20;

    /// <summary>
    /// Page size when listing own products
    /// </summary>
    public static int ProductSearchPageSize => 100;

    /// <summary>
    /// Maximum pages followed when resolving a product link
    /// </summary>
    public static int MaxLinkPagesPerClick => 20;

    /// <summary>
    /// Page size when loading the brand list
    /// </summary>
    public static int BrandsPageSize => 50;

    /// <summary>
    /// Maximum number of categories loaded by one category search in the product picker
    /// </summary>
    public static int MaxPickerCategories => 50;

    /// <summary>
    /// Maximum products auto-enqueued per task run
    /// </summary>
    public static int AutoEnqueuePerRun => 1_000;

    /// <summary>
    /// Maximum synced products re-checked for approval per run
    /// </summary>
    public static int StatusRefreshPerRun => 200;

    /// <summary>
    /// Minimum time between approval status re-checks of one product
    /// </summary>
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromDays(1);

    /// <summary>
    /// Product page size when the task places a whole catalog sync onto the queue
    /// </summary>
    public static int PriceQuantityPageSize => 500;

    /// <summary>
    /// Maximum rows sent to the API by one admin save or sync action
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Prefix of the skipped-sales-attribute marker name
    /// </summary>
    public static string SkippedSkuPrefix => "uVY9ES7jCRkIiXZKX5Zm";

    /// <summary>
    /// Test category keyword
    /// </summary>
    public static string TestCategoryKeyword => "leaf category";

    #endregion

    #region Orders

    /// <summary>
    /// TikTok Shop order status values
    /// </summary>
    public static string StatusAwaitingShipment => "AWAITING_SHIPMENT";
    public static string StatusPartiallyShipping => "PARTIALLY_SHIPPING";
    public static string StatusCancelled => "CANCELLED";

    /// <summary>
    /// Prefix of the order notes the plugin writes
    /// </summary>
    public static string LogPrefix => "[TikTok Shop]";

    /// <summary>
    /// All order status values
    /// </summary>
    public static string[] OrderStatuses { get; } = ["", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Order status values of orders that are not imported
    /// </summary>
    public static string[] NotImportedOrderStatuses { get; } = ["", ""];

    /// <summary>
    /// Order status values of shipped orders
    /// </summary>
    public static string[] ShippedOrderStatuses { get; } = ["", "", "", ""];

    /// <summary>
    /// Order status values of delivered orders
    /// </summary>
    public static string[] DeliveredOrderStatuses { get; } = ["", ""];

    /// <summary>
    /// Line item status values
    /// </summary>
    public static string[] LineItemStatuses { get; } = ["", "", "", "", "", "", ""];

    /// <summary>
    /// Package status values
    /// </summary>
    public static string[] PackageStatuses { get; } = ["", "", "", "", ""];

    /// <summary>
    /// Fulfillment type values
    /// </summary>
    public static string[] FulfillmentTypes { get; } = ["", "", ""];

    /// <summary>
    /// Shipping type values
    /// </summary>
    public static string[] ShippingTypes { get; } = ["", "", "", ""];

    /// <summary>
    /// Commonly used shipping providers
    /// </summary>
    public static string[] CommonShippingProviders { get; } = ["", "", "", "", "", "", "", "", ""];

    /// <summary>
    /// Fulfillment type of orders shipped by the seller
    /// </summary>
    public static string FulfillmentBySeller => "FULFILLMENT_BY_SELLER";

    /// <summary>
    /// Fulfillment type of orders delivered by TikTok Shop
    /// </summary>
    public static string FulfillmentByTikTok => "FULFILLMENT_BY_TIKTOK";

    /// <summary>
    /// Shipping type of manual logistics
    /// </summary>
    public static string ShippingTypeSeller => "SELLER";

    /// <summary>
    /// Shipping type of TikTok Shop logistics
    /// </summary>
    public static string ShippingTypeTikTok => "TIKTOK";

    /// <summary>
    /// Size of one orders page
    /// </summary>
    public static int OrdersPageSize => 100;

    /// <summary>
    /// Safety cap: pages collected in one synchronization run
    /// </summary>
    public static int MaxOrderPagesPerRun => 10;

    /// <summary>
    /// Overlap kept when continuing synchronization
    /// </summary>
    public static TimeSpan OrdersOverlap => TimeSpan.FromDays(2);

    /// <summary>
    /// Oldest time range one query may span
    /// </summary>
    public static TimeSpan MaxOrdersAge => TimeSpan.FromDays(90);

    /// <summary>
    /// Maximum IDs per order detail request
    /// </summary>
    public static int MaxOrderIdsPerDetailCall => 50;

    /// <summary>
    /// Orders checked by one reconciliation run
    /// </summary>
    public static int ReconciliationBatchSize => 100;

    /// <summary>
    /// Orders waiting at least this long are reconciled
    /// </summary>
    public static TimeSpan ReconciliationAge => TimeSpan.FromDays(7);

    /// <summary>
    /// Email of virtual TikTok Shop customers
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "tiktok-shop-customer@marketplace.invalid";

    /// <summary>
    /// Customer role system name of virtual TikTok Shop customers
    /// </summary>
    public static string CustomerRoleSystemName => "MelveVo.Marketplace.TikTokShop";

    /// <summary>
    /// Customer role display name
    /// </summary>
    public static string CustomerRoleName => "TikTok Shop";

    /// <summary>
    /// Seller SKU of the virtual product used for all TikTok Shop orders
    /// </summary>
    public static string VirtualProductSku => "TIKTOKSHOP";

    /// <summary>
    /// Prefix of the seller SKU used for order lines whose product is unknown
    /// </summary>
    public static string UnknownProductSkuPrefix => "ttsunknown-";

    /// <summary>
    /// Name of the virtual product
    /// </summary>
    public static string VirtualProductName => "TikTok Shop Order";

    /// <summary>
    /// Shipping line system name prefix
    /// </summary>
    public static string ShippingMethodPrefix => "TIKTOKSHOP.";

    /// <summary>
    /// Shipping method of fulfilled-by-TikTok orders
    /// </summary>
    public static string FulfilledByTikTokShippingMethod => "FULFILLED BY TikTok";

    /// <summary>
    /// Shipping method of orders shipped by the seller
    /// </summary>
    public static string TikTokShippingMethod => "TikTok Shop";

    /// <summary>
    /// Replacement value for removed buyer data
    /// </summary>
    public static string PiiRemovedText => "REMOVED";

    /// <summary>
    /// Orders processed per PII cleanup run
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    #endregion

    #region Fulfillment

    /// <summary>
    /// Separator between SKU name parts in an order line description
    /// </summary>
    public static string SkuNameSeparator => "; ";

    /// <summary>
    /// Name of the shipment sent attribute
    /// </summary>
    public static string ShipmentSentAttribute => "uJDE40hkYBTFRcSj4PZH";

    /// <summary>
    /// Name of the shipment package ID attribute
    /// </summary>
    public static string ShipmentPackageIdAttribute => "uJDE40kGTDQuFEREHvHV";

    /// <summary>
    /// Name of the expiry warning attribute
    /// </summary>
    public static string ExpiryWarningAttribute => "uJDE40ADT2LLEyLkLD9r";

    /// <summary>
    /// Tracking numbers processed per batch
    /// </summary>
    public static int TrackingBatchSize => 100;

    /// <summary>
    /// Minimum tracking number length
    /// </summary>
    public static int MinTrackingNumberLength => 4;

    /// <summary>
    /// Maximum tracking number length
    /// </summary>
    public static int MaxTrackingNumberLength => 50;

    /// <summary>
    /// Name prefix under which plugin attributes of orders are stored
    /// </summary>
    public static string GenericAttributePrefix => "MarketplaceTikTokShop.";

    /// <summary>
    /// Cancellation status value while waiting for the seller decision
    /// </summary>
    public static string CancelStatusPending => "CANCELLATION_PENDING";

    /// <summary>
    /// Cancellation type value of requests initiated by the buyer
    /// </summary>
    public static string CancelTypeBuyer => "CUSTOMER";

    /// <summary>
    /// Cancellation type value of seller-initiated cancellations
    /// </summary>
    public static string CancelRequestType => "SELLER_REQUEST";

    /// <summary>
    /// Reason code sent when the seller does not give one
    /// </summary>
    public static string DefaultCancellationReason => "595247005227366156";

    /// <summary>
    /// Cancellation status values
    /// </summary>
    public static string[] CancelStatuses { get; } = ["", "", "", ""];

    /// <summary>
    /// Cancellation type values
    /// </summary>
    public static string[] CancelTypes { get; } = ["", ""];

    /// <summary>
    /// Reason codes of seller-initiated cancellations
    /// </summary>
    public static string[] SellerCancellationReasons { get; } = ["", "", "", ""];

    /// <summary>
    /// Local cancellation state: pending
    /// </summary>
    public static string CancellationPending => "";

    /// <summary>
    /// Local cancellation state: approved
    /// </summary>
    public static string CancellationApproved => "";

    /// <summary>
    /// Local cancellation state: sent
    /// </summary>
    public static string CancellationSent => "";

    /// <summary>
    /// Local cancellation state: failed
    /// </summary>
    public static string CancellationFailed => "";

    /// <summary>
    /// Wait after a manual run
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Line separator characters
    /// </summary>
    public static char[] LineSeparators { get; } = ['\r', '\n'];

    #endregion

    #region Admin blocks

    /// <summary>
    /// Keys of the customer attributes that keep admin page blocks collapsed
    /// </summary>
    public static string HideGeneralBlock => "";
    public static string HideTasksBlock => "";
    public static string HideLicenseBlock => "";
    public static string HideListingSearchBlock => "";
    public static string HideOrderSearchBlock => "";
    public static string HideLogSearchBlock => "";
    public static string HideProductBlock => "";
    public static string HideCategoryBlock => "";
    public static string HideOrderBlock => "";

    /// <summary>
    /// Gets the prefix of the plugin's admin locale resources
    /// </summary>
    public static string LocalizationPrefix => "Plugins.MelveVo.Marketplace.TikTokShop.";

    /// <summary>
    /// Represents the CSS classes of the connection state badges
    /// </summary>
    public static class BadgeStyles
    {
        public static string Success => "badge bg-success";
        public static string Warning => "badge bg-warning";
    }

    /// <summary>
    /// Represents the fragments of the listing messages
    /// </summary>
    public static class Messages
    {
        public const string ErrorProductCategoryMappingMissing = "No TikTok category is mapped for the product.";
        public const string ErrorTikTokWarehouseIdMissing = "Select the TikTok Shop warehouse of the account.";
        public const string ErrorCombinationDeleted = "The attribute combination was deleted.";
        public const string ProductNoListableCombinations = "The product has no attribute combination that can be listed.";
        public const string ErrorCategoryAttributesCacheFailed = "The attributes of TikTok category ";
        public const string ErrorCategoryAttributesCacheFailedClosing = " could not be read: ";
        public const string ProductMainPictureMissing = "The product has no main picture.";
        public const string ErrorListingActivatePrefix = "The draft of listing ";
        public const string ErrorListingActivateMiddle = " could not be activated: ";
        public const string InfoListingVersionFallbackPrefix = "Category version ";
        public const string InfoListingVersionFallbackMiddle = " was rejected; the listing is sent again with version ";
        public const string InfoListingVersionFallbackClosing = ". Error: ";
        public const string ErrorListingMissingProductId = "TikTok Shop did not return a product ID.";
        public const string InfoListingSubmitPrefix = "Listing ";
        public const string InfoListingSubmitEdit = " was updated on TikTok Shop";
        public const string InfoListingSubmitCreate = " was created on TikTok Shop";
        public const string InfoListingSubmitIdPrefix = " (product ";
        public const string InfoListingSubmitSkusPrefix = ", SKUs: ";
        public const string InfoListingSubmitCategoryPrefix = ", category ";
        public const string InfoListingSubmitClosing = ").";
        public const string ErrorListingPrefix = "Listing ";
        public const string ErrorListingMiddle = " has warnings: ";
        public const string ErrorWarningsSeparator = "; ";
    }

    #endregion
}
