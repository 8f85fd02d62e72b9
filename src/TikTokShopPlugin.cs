/*
 * Installs, uninstalls and wires up the TikTok Shop marketplace plugin in nopCommerce. Install
 * saves default global settings, registers the English admin texts and creates four scheduled
 * tasks. It also places two panels, one on the admin product details page and one on the order
 * details page. GetScheduleTasks and GetLocaleResources are the lists that both InstallAsync and
 * UninstallAsync read, so whatever install adds, uninstall removes by the same names and type
 * strings. Install skips tasks that already exist, so running it again does not duplicate them.
 * The configuration link is resolved by route name through the injected LinkGenerator.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Components;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents the TikTok Shop marketplace plugin
/// </summary>
public class TikTokShopPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    /// <summary>
    /// Install uses this to add or update the English texts, and uninstall uses it to delete them
    /// again name by name.
    /// </summary>
    protected readonly ILocalizationService _localizationService;
    /// <summary>
    /// Install creates the four schedule tasks through this. Uninstall uses it to find each task by
    /// its type string and delete it.
    /// </summary>
    protected readonly IScheduleTaskService _scheduleTaskService;
    /// <summary>
    /// Install saves the default TikTokShopMarketplaceSettings through this, and uninstall deletes
    /// them.
    /// </summary>
    protected readonly ISettingService _settingService;
    /// <summary>
    /// GetConfigurationPageUrl uses this to turn the configuration route name into a path; no other
    /// member here reads it.
    /// </summary>
    protected readonly LinkGenerator _linkGenerator;

    #endregion

    #region Ctor

    /// <summary>
    /// The platform's dependency injection supplies these services. The constructor only stores
    /// them and makes no calls, so the plugin can be created before any of its settings, texts or
    /// tasks exist.
    /// </summary>
    public TikTokShopPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        LinkGenerator linkGenerator)
    {
        // These are plain assignments into readonly fields, so the plugin keeps these service
        // instances for its whole lifetime.
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _linkGenerator = linkGenerator;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the schedule tasks: system name, description, period and the task type
    /// </summary>
    protected static IEnumerable<((string SystemName, string Description, int Seconds) Task, string Type)> GetScheduleTasks()
    {
        // Builds the namespace part of each task's type name. For example, the namespace
        // MelveVo.Plugin.Marketplace.TikTokShop plus ".Services." gives
        // MelveVo.Plugin.Marketplace.TikTokShop.Services. Moving the plugin class to another
        // namespace therefore changes every type string below.
        var prefix = $"{typeof(TikTokShopPlugin).Namespace}.Services.";
        // The assembly's simple name, without version or culture, goes after a comma, which gives
        // the type string the "Namespace.Type, Assembly" form.
        var assembly = typeof(TikTokShopPlugin).Assembly.GetName().Name;

        // Each entry pairs a (SystemName, Description, Seconds) tuple from TikTokShopDefaults with
        // its type string. Install and uninstall look tasks up by that string. If a task class is
        // renamed or moved, an existing task row no longer matches and install creates a second
        // one. Because the method is an iterator, the strings are rebuilt on every enumeration.
        yield return (TikTokShopDefaults.ImportOrdersTask, $"{prefix}ImportOrdersTask, {assembly}");
        yield return (TikTokShopDefaults.SendTrackingTask, $"{prefix}SendTrackingTask, {assembly}");
        // The upload and the price/quantity tasks are listed after the order import and tracking
        // tasks. Install inserts them in this order whenever none of them exist yet.
        yield return (TikTokShopDefaults.UploadListingsTask, $"{prefix}UploadListingsTask, {assembly}");
        // There are four entries in all. Install and uninstall both loop over this same sequence,
        // so a task added here is both created and removed without any other change.
        yield return (TikTokShopDefaults.SyncPriceQuantityTask, $"{prefix}SyncPriceQuantityTask, {assembly}");
    }

    /// <summary>
    /// Gets the plugin's English locale resources
    /// </summary>
    protected static Dictionary<string, string> GetLocaleResources() => new()
    {
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AcceptCancellationRequests"] = "Accept cancellation requests",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AccessTokenExpiresOn"] = "Access token expires on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Active"] = "Active",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AppKey"] = "App key",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AppSecret"] = "App secret",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AuthorizationCode"] = "Authorization code",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CallbackUrl"] = "Callback URL",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CancelOnTikTokShop"] = "Cancel on TikTok Shop",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CancellationReason"] = "Cancellation reason",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CarrierMapping"] = "Carrier mapping",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CategoryVersion"] = "Category version",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ConnectedOn"] = "Connected on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ConnectionState"] = "Connection state",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultBrandId"] = "Default brand ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultCategoryId"] = "Default category ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultCategoryName"] = "Default category name",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageHeightCm"] = "Default package height (cm)",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageLengthCm"] = "Default package length (cm)",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageWeightKg"] = "Default package weight (kg)",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageWidthCm"] = "Default package width (cm)",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultQuantity"] = "Default quantity",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultShippingProvider"] = "Default shipping provider",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DisplayOrder"] = "Display order",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.GrantedScopes"] = "Granted scopes",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportFbtOrders"] = "Import FBT orders",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportOrders"] = "Import orders",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportOrdersFrom"] = "Import orders from",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.IncludeDescription"] = "Include description",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.LastOrdersSync"] = "Last orders sync",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ListingMode"] = "Listing mode",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ManufacturerId"] = "Manufacturer ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.MaxQuantity"] = "Max quantity",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Name"] = "Name",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.PriceMarkupPercent"] = "Price markup percent",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ProductKey"] = "Product key",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.QuantityReserve"] = "Quantity reserve",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.RefreshTokenExpiresOn"] = "Refresh token expires on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Region"] = "Region",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ResponsiblePersonId"] = "Responsible person ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerBaseRegion"] = "Seller base region",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerName"] = "Seller name",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerType"] = "Seller type",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ServiceId"] = "Service ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopCode"] = "Shop code",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopId"] = "Shop ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopName"] = "Shop name",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SkuPrefix"] = "SKU prefix",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.StoreId"] = "Store ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UnknownProductBehaviour"] = "Unknown product behaviour",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadPrices"] = "Upload prices",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadQuantities"] = "Upload quantities",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadTracking"] = "Upload tracking",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UseOneCustomerForAllOrders"] = "Use one customer for all orders",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UseUsPartnerCenter"] = "Use the US Partner Center",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.VirtualCustomerEmail"] = "Virtual customer email",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.WarehouseId"] = "Warehouse ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.CategoryId"] = "Category ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastError"] = "Last error",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastPrice"] = "Last price",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.LastQuantity"] = "Last quantity",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Product"] = "Product",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Account"] = "Account",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Category"] = "Category",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.SearchText"] = "Search text",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Search.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.SKU"] = "SKU",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokProductId"] = "TikTok product ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokSkuId"] = "TikTok SKU ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.TikTokStatus"] = "TikTok status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.Type"] = "Type",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Listing.UpdatedOn"] = "Updated on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Account"] = "Account",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.CreatedOn"] = "Created on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Details"] = "Details",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.LogLevel"] = "Log level",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.LogType"] = "Log type",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Message"] = "Message",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.ProductId"] = "Product ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.Account"] = "Account",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.CreatedFrom"] = "Created from",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.CreatedTo"] = "Created to",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.LogLevel"] = "Log level",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.LogType"] = "Log type",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.ProductId"] = "Product ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.SearchText"] = "Search text",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.SKU"] = "SKU",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Account"] = "Account",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Buyer"] = "Buyer",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.BuyerRequestCancel"] = "Buyer request cancel",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CancellationStatus"] = "Cancellation status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.CreateTime"] = "Create time",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.OrderStatus"] = "Order status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.PaidTime"] = "Paid time",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.UpdateTime"] = "Update time",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.FulfillmentType"] = "Fulfillment type",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ImportStatus"] = "Import status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Items"] = "Items",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.LastError"] = "Last error",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.PiiDeletedOn"] = "Pii deleted on",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.Account"] = "Account",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CancellationRequested"] = "Cancellation requested",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CreatedFrom"] = "Created from",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CreatedTo"] = "Created to",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.ImportStatus"] = "Import status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.TikTokOrderId"] = "TikTok order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.TrackingStatus"] = "Tracking status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.ShipBy"] = "Ship by",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokOrderId"] = "TikTok order ID",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TikTokStatus"] = "TikTok status",
        ["Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.TrackingStatus"] = "Tracking status",
        ["Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Declined"] = "The seller declined the authorization on TikTok Shop.",
        ["Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Error"] = "The authorization answer could not be matched to an account. Start the connection again.",
        ["Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Failed"] = "The authorization failed: {0}",
        ["Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Success"] = "Connected to the TikTok Shop shop {0} ({1}). The authorization is valid until {2}.",
        ["Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.TestFailed"] = "The account is authorized, but the connection test failed: {0}",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.AppKey.Required"] = "App key is required.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.AppSecret.Required"] = "App secret is required.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.CategoryVersion.Invalid"] = "Select a valid category version.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultBrandId.Numeric"] = "Default brand ID must be a number.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultCategoryId.Numeric"] = "Default category ID must be a number.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageDimensionCm.Range"] = "Default package dimension cm is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageWeightKg.Range"] = "Default package weight kg is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultQuantity.Range"] = "Default quantity is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.MaxQuantity.Range"] = "Max quantity is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.Name.Required"] = "Name is required.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.PriceMarkupPercent.Range"] = "Price markup percent is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.QuantityReserve.Range"] = "Quantity reserve is out of range.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.SkuPrefix.MaxLength"] = "The SKU prefix is too long.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.Store.Required"] = "Store is required.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.VirtualCustomerEmail.Required"] = "Virtual customer email is required.",
        ["MelveVo.Plugin.Marketplace.TikTokShop.Admin.Orders.Fields.CancellationReason.Required"] = "Enter the cancellation reason.",
        ["MelveVo.TikTokShop.Category.Inherited.Default"] = "Default category of the account",
        ["MelveVo.TikTokShop.CategoryMap.IdNumber"] = "The TikTok category ID must be a number.",
        ["MelveVo.TikTokShop.CategoryMap.InvalidData"] = "The data is not valid.",
        ["MelveVo.TikTokShop.CategoryMap.RequiredAttributes"] = "Required attributes of this category: {0}",
        ["MelveVo.TikTokShop.CategoryMap.Saved"] = "The category mapping has been saved.",
        ["MelveVo.TikTokShop.CategoryMap.SearchEmpty"] = "No TikTok category matches the search.",
        ["MelveVo.TikTokShop.Listing.Error.Account"] = "Select an account.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Added"] = "The account has been added.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.AppKeysRequired"] = "Enter the App Key and App Secret first.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Deleted"] = "The account has been deleted.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Disconnected"] = "Disconnected from TikTok Shop.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Fields.Store.Required"] = "Store is required.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Inactive"] = "inactive",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.RefreshExpired"] = "Authorization expired on {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.TokenMissing"] = "Authorized, access token missing",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Incomplete"] = "Authorized, no shop selected",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.ConnectedNoExpiry"] = "Connected to {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.ConnectedStatus"] = "Connected to {0} until {1}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.Type.Product"] = "Product",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.Type.Combination"] = "Combination",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.Type.Simple"] = "Simple product",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Sync.Busy"] = "Another run is in progress. Try again later.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Sync.StoppedByRateLimit"] = "Stopped: the TikTok Shop rate limit was reached.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.NotFound"] = "The account was not found.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Updated"] = "The account has been updated.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Account.Warehouse.AutoSelect"] = "Select automatically",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Authorization.CodeRequired"] = "Enter the authorization code.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Authorization.Failed"] = "The authorization failed: {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Brands.Found"] = "{0} brands found.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Brands.NotFound"] = "No brand found.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Brands.SearchFailed"] = "The brand search failed: {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Connection.Failed"] = "The connection test failed: {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Connection.Succeeded"] = "Connected to the TikTok Shop shop {0} ({1}). The authorization is valid until {2}.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.ShippingProviders.Loaded"] = "Shipping providers: {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Warehouses.LoadFailed"] = "The warehouses could not be loaded: {0}",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Warehouses.Loaded"] = "{0} warehouses loaded.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ShowDebugInfo"] = "Write the debug log file",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.LogRetentionDays"] = "Keep log rows (days)",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PiiRetentionDays"] = "Keep buyer data (days)",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.MaxAttempts"] = "Attempts before giving up",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ListingsPerRun"] = "Products uploaded per run",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PriceQuantityPerRun"] = "Products synchronized per run",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.LogRetentionDays.Range"] = "The days to keep log rows cannot be negative (0 keeps them all).",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PiiRetentionDays.Range"] = "The days to keep buyer data cannot be negative (0 keeps it).",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.MaxAttempts.Range"] = "The attempts must be between 1 and {0}.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ListingsPerRun.Range"] = "Upload at least one product per run.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PriceQuantityPerRun.Range"] = "Synchronize at least one product per run.",
        ["MelveVo.TikTokShop.CategoryMap.Account"] = "Account",
        ["MelveVo.TikTokShop.CategoryMap.Attributes"] = "Required attributes",
        ["MelveVo.TikTokShop.CategoryMap.Category"] = "Store category",
        ["MelveVo.TikTokShop.CategoryMap.Inherited"] = "Inherited TikTok category",
        ["MelveVo.TikTokShop.CategoryMap.Keywords"] = "Keywords",
        ["MelveVo.TikTokShop.CategoryMap.Map"] = "Map",
        ["MelveVo.TikTokShop.CategoryMap.MappedOnly"] = "Mapped only",
        ["MelveVo.TikTokShop.CategoryMap.Search"] = "Search",
        ["MelveVo.TikTokShop.CategoryMap.SearchCategoryName"] = "Category name",
        ["MelveVo.TikTokShop.CategoryMap.Suggest"] = "Suggest",
        ["MelveVo.TikTokShop.CategoryMap.TikTokCategory"] = "TikTok category",
        ["MelveVo.TikTokShop.CategoryMap.TikTokCategoryId"] = "TikTok category ID",
        ["MelveVo.TikTokShop.CategoryMap.TikTokCategoryName"] = "TikTok category name",
        ["MelveVo.TikTokShop.CategoryMap.Title"] = "TikTok Shop category mapping",
        ["MelveVo.TikTokShop.CategoryMap.Unmap"] = "Unmap",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Saved"] = "The settings have been saved.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.CacheCleared"] = "The cached TikTok Shop data has been cleared.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.LogFileEmpty"] = "The debug log file is empty.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Configuration.LogFileCleared"] = "The debug log file has been cleared.",
        ["MelveVo.TikTokShop.TikTokShopPlugin"] = "TikTok Shop",
        ["MelveVo.TikTokShop.MenuTitle"] = "TikTok Shop",
        ["MelveVo.TikTokShop.Account.List"] = "Accounts",
        ["MelveVo.TikTokShop.Listing.List"] = "Listings",
        ["MelveVo.TikTokShop.Order.List"] = "Orders",
        ["MelveVo.TikTokShop.CategoryMap.List"] = "Category mapping",
        ["MelveVo.TikTokShop.Image.List"] = "Images",
        ["MelveVo.TikTokShop.Log.List"] = "Log",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Order.RetryQueued"] = "{0} orders will be imported again on the next run.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.CategorySaved"] = "The TikTok category of {0} listing row(s) was saved.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.Linked"] = "TikTok products linked: {0}, already linked: {1}, without a matching SKU: {2}.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.Queued"] = "{0} product(s) added to the queue.",
        ["Plugins.MelveVo.Marketplace.TikTokShop.Listing.RunResult"] = "Processed: {0}, succeeded: {1}, failed: {2}, skipped: {3}.",
        ["TikTokShop.Msg.AccountTestConnectionSuccess"] = "Connection test succeeded: ",
        ["TikTokShop.Msg.CategoryVersionUpdated"] = "The category version was changed to ",
        ["TikTokShop.Msg.ComponentGetCategoriesFailed"] = "Reading the categories failed: ",
        ["TikTokShop.Msg.ComponentGetPrerequisitesFailed"] = "Reading the listing prerequisites failed: ",
        ["TikTokShop.Msg.ComponentGetShopsFailed"] = "Reading the authorized shops failed: ",
        ["TikTokShop.Msg.ComponentReadWarehousesFailed"] = "Reading the warehouses failed: ",
        ["TikTokShop.Msg.MissingCredentials"] = "Enter the App Key and App Secret and authorize the app first.",
        ["TikTokShop.Msg.PrerequisiteFailed"] = " failed: ",
        ["TikTokShop.Msg.SelectedWarehouseNotAvailable"] = "The selected warehouse is not available ",
        ["TikTokShop.Msg.ShopIdentityMismatch"] = "The authorized shops do not include the account's shop ",
        ["TikTokShop.Msg.UnknownValue"] = "unknown",
        ["TikTokShop.Msg.WarehouseNotSelected"] = "No warehouse is selected.",
        ["TikTokShop.Msg.WarehouseUnavailable"] = "The selected warehouse is not enabled ",
        ["TikTokShop.Msg.WarningsPrefix"] = " Warnings: ",
        ["TikTokShop.Msg.ZmallCategoryWarning"] = "Cross-border shop: only the categories TikTok Shop allows cross-border sellers can be used.",
    };

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // GetPathByRouteValues resolves the named route with no extra route values and returns an
        // app-relative path. It returns null when no route with that name is registered.
        return _linkGenerator.GetPathByRouteValues(TikTokShopDefaults.ConfigurationRouteName, null);
    }

    /// <summary>
    /// Gets the widget zones where the plugin's panels are shown
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Lists two admin zones: the product details block and the order details block. Nothing is
        // awaited, so the list is wrapped in an already completed task. GetWidgetViewComponent has
        // to cover every zone listed here.
        return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.ProductDetailsBlock, AdminWidgetZones.OrderDetailsBlock });
    }

    /// <summary>
    /// Gets the view component of a widget zone
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Only the product details block is tested. Every other zone gets the order panel
        // component, and given GetWidgetZonesAsync that can only be the order details block. A
        // third zone added above would therefore also get the order panel unless this test is
        // extended.
        return widgetZone == AdminWidgetZones.ProductDetailsBlock
            ? typeof(TikTokShopProductPanelViewComponent)
            : typeof(TikTokShopOrderPanelViewComponent);
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page
    /// </summary>
    public bool HideInWidgetList => false;

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // Writes the defaults when the plugin is installed. The debug file is off, log rows are
        // kept 30 days and buyer data 90 days. Each run handles 50 listing uploads and 100
        // price/quantity updates per account. MaxAttempts is the length of
        // TikTokShopDefaults.RetryDelays, so five entries would give five attempts. Saving
        // overwrites any stored values. The configuration texts describe the ranges: retention
        // days are never negative and 0 keeps everything, attempts start at 1, and each run
        // handles at least one product.
        await _settingService.SaveSettingAsync(new TikTokShopMarketplaceSettings
        {
            showDebugInfo = false,
            LogRetentionDays = 30,
            PiiRetentionDays = 90,
            MaxAttempts = TikTokShopDefaults.RetryDelays.Length,
            ListingsPerRun = 50,
            PriceQuantityPerRun = 100
        });

        // Sends the whole English dictionary in one call, and any text that already exists under
        // the same name is updated to the value here. The dictionary is built with indexer
        // assignments, so a key written twice keeps its last value instead of throwing. Values
        // with a leading or trailing space, such as several TikTokShop.Msg entries, are stored
        // with that space.
        await _localizationService.AddOrUpdateLocaleResourceAsync(GetLocaleResources());

        // Splits each entry into the defaults tuple and the type string. Each task is handled on
        // its own, with one lookup and at most one insert.
        foreach (var (task, type) in GetScheduleTasks())
        {
            // A task whose type string is already registered is left as it is, with its period and
            // enabled state untouched. A repeated install therefore neither duplicates tasks nor
            // resets a schedule an administrator has changed.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) != null)
                continue;

            // The task's display name is the description from TikTokShopDefaults and its period is
            // the Seconds value. It starts enabled, with LastEnabledUtc set to the current UTC
            // time. StopOnError is false, so a run that throws leaves the task scheduled for its
            // next period rather than stopping it.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = task.Description,
                Seconds = task.Seconds,
                Type = type,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        // Runs only after the settings, texts and tasks have been written; if any await above
        // throws, this line is not reached.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Removes the plugin's stored settings, so a later install starts again from the defaults
        // written in InstallAsync.
        await _settingService.DeleteSettingAsync<TikTokShopMarketplaceSettings>();

        // Deletes the texts name by name, using the same dictionary install added, so a text added
        // to GetLocaleResources is removed here too. The dictionary is built fresh for this call,
        // and each name costs one awaited delete.
        foreach (var name in GetLocaleResources().Keys)
            await _localizationService.DeleteLocaleResourcesAsync(name);

        // Only the type string is needed to find a task, so the defaults tuple is discarded.
        foreach (var (_, type) in GetScheduleTasks())
        {
            // Looks the task up by the same type string it was inserted with. The lookup returns
            // null for a task that was already deleted by hand.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            // The null check lets uninstall go on when one task is already gone, so the remaining
            // tasks are still deleted.
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // Called after the settings, texts and tasks are removed; an exception in any of those
        // steps stops uninstall before this line.
        await base.UninstallAsync();
    }

    #endregion
}
