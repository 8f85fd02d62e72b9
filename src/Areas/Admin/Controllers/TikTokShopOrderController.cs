/*
 * Drives the TikTok Shop orders screen. List fills the filter drop-downs and puts a page of
 * records into ViewBag.Orders. PrepareOrderListModelAsync searches TikTokShopOrderService with the
 * date filters converted to UTC. Each row is built from the record, its account, the linked store
 * order and the store name, with every time shown in the user's zone. The retry, send-tracking and
 * import actions hand the selected ids or the account to TikTokShopManager and return to List with
 * a notification.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// Every action requires the manage-plugins permission, as in the plugin's other admin controllers.
/// </summary>
[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
public class TikTokShopOrderController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IOrderService _orderService;
    protected readonly IStoreService _storeService;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopManager _tikTokShopManager;
    protected readonly TikTokShopModelFactory _modelFactory;
    protected readonly TikTokShopOrderService _tikTokOrderService;

    #endregion

    #region Ctor

    public TikTokShopOrderController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        TikTokShopAccountService accountService,
        TikTokShopManager tikTokShopManager,
        TikTokShopModelFactory modelFactory,
        TikTokShopOrderService tikTokOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _accountService = accountService;
        _tikTokShopManager = tikTokShopManager;
        _modelFactory = modelFactory;
        _tikTokOrderService = tikTokOrderService;
    }

    #endregion

    #region Utilities

    protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
    {
        // A null time stays null, so optional times such as ship-by or paid time show empty.
        return utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;
    }

    protected async Task<TikTokShopOrderListModel> PrepareOrderListModelAsync(TikTokShopOrderSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Status filters of 0 or less mean no filter and become null; any other id is cast to its
        // enum. As on the log screen, the To date gets one extra day so the whole day is included.
        // Page - 1 turns the 1-based page into a 0-based index, and a page size of 0 or less asks
        // for all rows.
        var records = await _tikTokOrderService.SearchAsync(searchModel.AccountId,
            searchModel.ImportStatusId > 0 ? (TikTokShopOrderImportStatus)searchModel.ImportStatusId : null,
            searchModel.TrackingStatusId > 0 ? (TikTokShopTrackingStatus)searchModel.TrackingStatusId : null,
            searchModel.TikTokOrderId, searchModel.OrderId,
            searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null,
            searchModel.CancellationRequested, searchModel.Page - 1, searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);
        // Accounts and store names are loaded once for the whole page.
        var accounts = (await _accountService.GetAllAccountsAsync()).ToDictionary(account => account.Id);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        return await new TikTokShopOrderListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record =>
        {
            // The account is null when the record's account is not found. The seller centre link
            // then stays null, as it also does when the account has no region.
            var account = accounts.GetValueOrDefault(record.AccountId);
            // The store order is fetched for each row, and only when the record has an order id
            // above 0. An unlinked record keeps order null, so its order number and status show
            // empty.
            var order = record.OrderId > 0 ? await _orderService.GetOrderByIdAsync(record.OrderId) : null;
            return new TikTokShopOrderModel
            {
                Id = record.Id,
                AccountId = record.AccountId,
                AccountName = account?.Name,
                TikTokOrderId = record.TikTokOrderId,
                SellerCenterUrl = account == null ? null : TikTokShopAccountService.GetRegion(account)?.GetSellerCenterOrderUrl(record.TikTokOrderId),
                OrderId = record.OrderId,
                CustomOrderNumber = order?.CustomOrderNumber,
                OrderStatus = order == null ? null : await _localizationService.GetLocalizedEnumAsync(order.OrderStatus),
                StoreName = stores.GetValueOrDefault(record.StoreId),
                TikTokStatus = record.TikTokStatus,
                FulfillmentType = record.FulfillmentType,
                ShippingType = record.ShippingType,
                ShipBy = await ToUserTimeAsync(record.RtsSlaTimeUtc),
                BuyerRequestCancel = record.BuyerRequestCancel,
                CreateTime = await ToUserTimeAsync(record.CreateTimeUtc),
                PaidTime = await ToUserTimeAsync(record.PaidTimeUtc),
                UpdateTime = await ToUserTimeAsync(record.UpdateTimeUtc),
                ImportStatusId = record.ImportStatusId,
                ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
                TrackingStatusId = record.TrackingStatusId,
                TrackingStatus = await _localizationService.GetLocalizedEnumAsync(record.TrackingStatus),
                NextTrackingAttemptOn = await ToUserTimeAsync(record.NextTrackingAttemptOnUtc),
                CancellationStatus = record.CancellationStatus,
                LastError = record.LastError,
                UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
            };
        }));
    }

    /// <summary>
    /// Run messages are formatted as on the listing screen, but they are shown as a notification
    /// with a redirect to List instead of as JSON.
    /// </summary>
    protected async Task<IActionResult> NotifyRunResultAsync(TikTokShopRunResult result)
    {
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, $"{TikTokShopDefaults.LocalizationPrefix}Listing.RunResult");
        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        return RedirectToAction(nameof(List));
    }

    #endregion

    #region Methods

    public async Task<IActionResult> List(TikTokShopOrderSearchModel searchModel)
    {
        // A first request carries no grid length, so the default page size is set before
        // searching.
        if (searchModel.Length <= 0)
            searchModel.SetGridPageSize();

        foreach (var account in await _accountService.GetAllAccountsAsync())
            searchModel.AvailableAccounts.Add(new SelectListItem(account.Name, account.Id.ToString()));
        // Imported and None only select the enum types for the drop-downs, and false leaves no
        // item preselected.
        searchModel.AvailableImportStatuses = (await TikTokShopOrderImportStatus.Imported.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableTrackingStatuses = (await TikTokShopTrackingStatus.None.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        ViewBag.Orders = await PrepareOrderListModelAsync(searchModel);
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopOrder/List.cshtml", searchModel);
    }

    [HttpPost]
    public async Task<IActionResult> RetryImport(ICollection<int> selectedIds)
    {
        // A post with no selected ids binds as null and is treated as an empty list. The queued
        // count is reported as a success, even when it is 0.
        var queued = await _tikTokShopManager.RetryImportAsync(selectedIds?.ToList() ?? new List<int>());
        _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Order.RetryQueued"), queued));
        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    public async Task<IActionResult> SendTrackingNow(ICollection<int> selectedIds)
    {
        // A null selection is handled as in RetryImport; the run result decides between a success
        // and an error notification.
        var result = await _tikTokShopManager.SendTrackingNowAsync(selectedIds?.ToList() ?? new List<int>());
        return await NotifyRunResultAsync(result);
    }

    [HttpPost]
    public async Task<IActionResult> ImportNow(int accountId)
    {
        // Imports orders for one account, passing waitForRun: true, and reports the run result
        // that comes back.
        var result = await _tikTokShopManager.ImportOrdersAsync(accountId, waitForRun: true);
        return await NotifyRunResultAsync(result);
    }

    #endregion
}
