/*
 * Renders a TikTok Shop panel inside the admin order details page. The component checks the widget
 * zone, the passed order model and the view permission, then loads the linked TikTok order record,
 * its account, the account's region and the order's line items. These are flattened into one
 * OrderPanelModel, with each UTC time converted to the current admin's time zone. Whether tracking
 * can be sent depends on the account setting, the tracking status and a second permission, and a
 * per-admin stored flag tells the view whether the block starts hidden. Any failed check returns
 * empty content, so the page shows nothing extra.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Components;

/// <summary>
/// Represents the TikTok Shop order panel view component
/// </summary>
public class TikTokShopOrderPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopLogService _logService;
    protected readonly TikTokShopOrderService _tikTokOrderService;

    #endregion

    #region Ctor

    public TikTokShopOrderPanelViewComponent(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IWorkContext workContext,
        TikTokShopAccountService accountService,
        TikTokShopLogService logService,
        TikTokShopOrderService tikTokOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _tikTokOrderService = tikTokOrderService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Only the order details block with an OrderModel whose Id is non-zero goes on; every
        // other zone or data type renders empty content.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel order || order.Id == 0)
            return Content(string.Empty);

        // Without the order view permission the panel is hidden silently rather than showing an
        // error.
        if (!await _permissionService.AuthorizeAsync("Nop.Admin.Orders.View"))
            return Content(string.Empty);

        // Orders with no linked TikTok record get no panel at all.
        var ttOrder = await _tikTokOrderService.GetByOrderIdAsync(order.Id);
        if (ttOrder is null)
            return Content(string.Empty);

        // The account and region may come back null, so every value taken from them below uses the
        // null-conditional operator, and names and URLs then stay null.
        var account = await _accountService.GetAccountByIdAsync(ttOrder.AccountId);
        var region = TikTokShopAccountService.GetRegion(account);
        // Items are looked up by the TikTok record's own Id, not by the store order Id.
        var items = await _tikTokOrderService.GetItemsAsync(ttOrder.Id);

        // Nullable UTC times are converted only when present; NextTrackingAttemptOn is shown only
        // while tracking has failed. ProductUrl stays null for an empty product id.
        // CanSendTracking short-circuits, so the manage permission is checked only when the
        // account uploads tracking and the status is not NotReady.
        var model = new OrderPanelModel
        {
            Id = ttOrder.Id,
            OrderId = ttOrder.OrderId,
            AccountName = account?.Name,
            RegionName = region?.DisplayName,
            TikTokOrderId = ttOrder.TikTokOrderId,
            SellerCenterUrl = region?.GetSellerCenterOrderUrl(ttOrder.TikTokOrderId),
            TikTokStatus = ttOrder.TikTokStatus,
            FulfillmentType = ttOrder.FulfillmentType,
            ShippingType = ttOrder.ShippingType,
            BuyerUserId = ttOrder.BuyerUserId,
            ShipBy = ttOrder.RtsSlaTimeUtc != null
                ? await _dateTimeHelper.ConvertToUserTimeAsync(ttOrder.RtsSlaTimeUtc.Value, DateTimeKind.Utc)
                : null,
            BuyerRequestCancel = ttOrder.BuyerRequestCancel,
            ImportStatusId = ttOrder.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(ttOrder.ImportStatus),
            TrackingStatusId = ttOrder.TrackingStatusId,
            TrackingStatus = await _localizationService.GetLocalizedEnumAsync(ttOrder.TrackingStatus),
            NextTrackingAttemptOn = ttOrder.NextTrackingAttemptOnUtc.HasValue && ttOrder.TrackingStatus == TikTokShopTrackingStatus.Failed
                ? await _dateTimeHelper.ConvertToUserTimeAsync(ttOrder.NextTrackingAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            CancellationStatus = ttOrder.CancellationStatus,
            CancelId = ttOrder.CancelId,
            LastError = ttOrder.LastError,
            CreateTime = ttOrder.CreateTimeUtc is not null
                ? await _dateTimeHelper.ConvertToUserTimeAsync(ttOrder.CreateTimeUtc.Value, DateTimeKind.Utc)
                : null,
            PiiDeletedOn = ttOrder.PiiDeletedOnUtc is not null
                ? await _dateTimeHelper.ConvertToUserTimeAsync(ttOrder.PiiDeletedOnUtc.Value, DateTimeKind.Utc)
                : null,
            Items = items.Select(item => new OrderPanelItemModel
            {
                LineItemId = item.LineItemId,
                SellerSku = item.SellerSku,
                TikTokSkuId = item.TikTokSkuId,
                TikTokProductId = item.TikTokProductId,
                ProductUrl = string.IsNullOrEmpty(item.TikTokProductId) ? null : region?.GetProductUrl(item.TikTokProductId),
                PackageId = item.PackageId,
                PackageStatus = item.PackageStatus,
                DisplayStatus = item.DisplayStatus,
                ShippedByPlugin = item.ShippedByPlugin,
                Cancelled = item.Cancelled
            }).ToList(),
            CanSendTracking = (account?.UploadTracking ?? false) &&
                              ttOrder.TrackingStatus != TikTokShopTrackingStatus.NotReady &&
                              await _permissionService.AuthorizeAsync(TikTokShopPermissionProvider.ManageTikTokShop),
            LogCount = await _logService.CountByOrderAsync(ttOrder.OrderId)
        };

        // The hide flag is a generic attribute on the current customer, so each admin keeps their
        // own setting; the view reads it from ViewBag rather than from the model.
        ViewBag.HideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), TikTokShopDefaults.HideOrderBlock);

        // The view is named by its full plugin path and receives the assembled model.
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/_TikTokShopOrderPanel.cshtml", model);
    }

    #endregion
}
