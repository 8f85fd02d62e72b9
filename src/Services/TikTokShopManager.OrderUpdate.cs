/*
 * Keeps imported TikTok order records and their linked nopCommerce orders in step with fresh
 * TikTok order data. InsertLineItemAsync stores one link row per TikTok line item with capped
 * field lengths. UpdateImportedOrderAsync refreshes the stored record through ApplyOrderData and
 * updates the stored line items that changed. It then maps the TikTok status onto the nopCommerce
 * order's order and shipping status, adding order notes and log entries. The TikTok record is
 * saved on every path, while the nopCommerce order is saved here only when a status branch changed
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    #region Utilities

    /// <summary>
    /// Values are cut to their column sizes, so a 60-character product id keeps its first 50
    /// characters. Cancelled is derived from DisplayStatus without regard to case, and
    /// ShippedByPlugin starts false.
    /// </summary>
    protected virtual async Task InsertLineItemAsync(TikTokShopOrder record, OrderLineItem lineItem, int orderItemId)
    {
        // Line item ids are the key UpdateImportedOrderAsync uses to match stored rows, so a blank
        // id is not stored.
        if (string.IsNullOrWhiteSpace(lineItem.Id))
            return;

        await _tikTokOrderService.InsertItemAsync(new TikTokShopOrderItem
        {
            TikTokOrderId = record.Id,
            LineItemId = CommonHelper.EnsureMaximumLength(lineItem.Id.Trim(), 50),
            OrderItemId = orderItemId,
            TikTokProductId = CommonHelper.EnsureMaximumLength(lineItem.ProductId, 50),
            TikTokSkuId = CommonHelper.EnsureMaximumLength(lineItem.SkuId, 50),
            SellerSku = CommonHelper.EnsureMaximumLength(lineItem.SellerSku, 50),
            PackageId = CommonHelper.EnsureMaximumLength(lineItem.PackageId, 50),
            PackageStatus = CommonHelper.EnsureMaximumLength(lineItem.PackageStatus, 20),
            DisplayStatus = CommonHelper.EnsureMaximumLength(lineItem.DisplayStatus, 30),
            ShippedByPlugin = false,
            Cancelled = string.Equals(lineItem.DisplayStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase)
        });
    }

    protected virtual async Task UpdateImportedOrderAsync(TikTokShopAccount account, TikTokShopOrder record, TikTokOrder tikTokOrder)
    {
        // TikTokStatus is read before ApplyOrderData overwrites it; the old value decides later
        // whether the status handling below runs at all.
        var previousStatus = record.TikTokStatus;
        ApplyOrderData(record, tikTokOrder);
        var newStatus = record.TikTokStatus;

        var items = await _tikTokOrderService.GetItemsAsync(record.Id);
        var newlyCancelled = new List<string>();

        // Only line items that already have a stored row are updated; TikTok items with no stored
        // row are skipped, not inserted.
        foreach (var lineItem in tikTokOrder.LineItems ?? new List<OrderLineItem>())
        {
            var item = items.FirstOrDefault(item => string.Equals(item.LineItemId, lineItem.Id, StringComparison.InvariantCultureIgnoreCase));
            if (item == null)
                continue;

            var cancelled = string.Equals(lineItem.DisplayStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase);
            // Only a change from not cancelled to cancelled is collected, so later syncs of the
            // same item do not report it again. An entry reads like "ABC Red Mug(123)", and Trim
            // drops the leading space when SellerSku is null.
            if (cancelled && !item.Cancelled)
                newlyCancelled.Add($"{lineItem.SellerSku} {lineItem.SkuName}({lineItem.Id})".Trim());

            // A row is written only when a tracked field differs; these comparisons are
            // case-sensitive, while cancellation is matched ignoring case.
            if (item.Cancelled == cancelled
                && string.Equals(item.DisplayStatus, lineItem.DisplayStatus, StringComparison.InvariantCulture)
                && string.Equals(item.PackageStatus, lineItem.PackageStatus, StringComparison.InvariantCulture)
                && string.Equals(item.PackageId, lineItem.PackageId, StringComparison.InvariantCulture))
                continue;

            item.DisplayStatus = CommonHelper.EnsureMaximumLength(lineItem.DisplayStatus, 30);
            item.PackageStatus = CommonHelper.EnsureMaximumLength(lineItem.PackageStatus, 20);
            item.PackageId = CommonHelper.EnsureMaximumLength(lineItem.PackageId, 50);
            item.Cancelled = cancelled;

            await _tikTokOrderService.UpdateItemAsync(item);
        }

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // With no live nopCommerce order, only the TikTok record is saved; no notes, logs or
        // status changes follow.
        if (order == null || order.Deleted)
        {
            await _tikTokOrderService.UpdateAsync(record);
            return;
        }

        // The upper-cased, trimmed value is compared with the defaults constants, while newStatus
        // keeps its raw form for notes and logs.
        var status = newStatus?.Trim().ToUpperInvariant();

        // Item cancellations are noted only when the whole order is not cancelled, since a full
        // cancellation is handled below.
        if (newlyCancelled.Any() && status != TikTokShopDefaults.StatusCancelled)
        {
            await AddOrderNoteAsync(order.Id, "Items cancelled in TikTok: " + string.Join(", ", newlyCancelled) + ".");
            await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Warning,
                $"TikTok order {record.TikTokOrderId} has {newlyCancelled.Count} newly cancelled items for nopCommerce order {order.CustomOrderNumber}.",
                string.Join(Environment.NewLine, newlyCancelled), order.Id, 0, record.TikTokOrderId);
        }

        // An unchanged status, ignoring case, ends processing here, after the line item updates
        // and cancellation notes above have already run.
        if (string.Equals(previousStatus, newStatus, StringComparison.InvariantCultureIgnoreCase))
        {
            await _tikTokOrderService.UpdateAsync(record);
            return;
        }

        await AddOrderNoteAsync(order.Id, $"TikTok order status changed from {previousStatus ?? "UNSET"} to {newStatus}.");

        var changed = false;

        if (status == TikTokShopDefaults.StatusCancelled)
        {
            // No tracking is needed for a cancelled order; this value is saved either at the next
            // save call or at the final one.
            record.TrackingStatus = TikTokShopTrackingStatus.NotRequired;

            if (order.OrderStatus != OrderStatus.Cancelled)
            {
                await _tikTokOrderService.UpdateAsync(record);
                // Only orders with nothing shipped are cancelled automatically; shipped or partly
                // shipped orders get a note and a warning instead.
                if (order.ShippingStatus == ShippingStatus.ShippingNotRequired || order.ShippingStatus == ShippingStatus.NotYetShipped)
                {
                    try
                    {
                        // Passing true asks nopCommerce to notify the customer of the
                        // cancellation.
                        await _orderProcessingService.CancelOrderAsync(order, true);
                        await AddOrderNoteAsync(order.Id, "Order cancelled in TikTok.");
                        await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Information,
                            $"TikTok order {record.TikTokOrderId} was cancelled. NopCommerce order {order.CustomOrderNumber} has also been cancelled.", null,
                            order.Id, 0, record.TikTokOrderId);
                    }
                    catch (Exception exception)
                    {
                        // A failed cancellation is recorded as a note and warning instead of being
                        // thrown, so the final record save still runs.
                        await AddOrderNoteAsync(order.Id, "Unable to cancel order: " + exception.Message);
                        await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Warning,
                            $"TikTok order {record.TikTokOrderId} was cancelled, but the nopCommerce order {order.CustomOrderNumber} could not be cancelled automatically: {exception.Message}",
                            exception.ToString(), order.Id, 0, record.TikTokOrderId);
                    }
                }
                else
                {
                    await AddOrderNoteAsync(order.Id, "Order should be cancelled in TikTok, but the order has already been partially shipped or shipped.");
                    await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Warning,
                        $"TikTok order {record.TikTokOrderId} was cancelled, but the nopCommerce order {order.CustomOrderNumber} has already been partially shipped or shipped.", null,
                        order.Id, 0, record.TikTokOrderId);
                }
            }
        }
        else if (order.OrderStatus != OrderStatus.Cancelled)
        {
            var isDelivered = TikTokShopDefaults.DeliveredOrderStatuses.Contains(status);

            // Branch order matters: a status in both the shipped and delivered sets, on an
            // unshipped order, sets Shipped and Complete in one pass.
            if (TikTokShopDefaults.ShippedOrderStatuses.Contains(status)
                && order.ShippingStatus != ShippingStatus.Shipped && order.ShippingStatus != ShippingStatus.Delivered)
            {
                order.ShippingStatus = ShippingStatus.Shipped;
                order.OrderStatus = isDelivered ? OrderStatus.Complete : OrderStatus.Processing;
                changed = true;

                await AddOrderNoteAsync(order.Id, "Thank you, your order has been successfully shipped!");

                // Synced when any stored item was shipped by the plugin, otherwise None.
                record.TrackingStatus = items.Any(item => item.ShippedByPlugin) ? TikTokShopTrackingStatus.Synced : TikTokShopTrackingStatus.None;
            }
            else if (isDelivered
                && order.OrderStatus != OrderStatus.Complete)
            {
                order.OrderStatus = OrderStatus.Complete;
                changed = true;
            }
            else if (status == TikTokShopDefaults.StatusPartiallyShipping
                && order.ShippingStatus == ShippingStatus.NotYetShipped)
            {
                order.ShippingStatus = ShippingStatus.PartiallyShipped;
                changed = true;
            }
        }

        await _tikTokOrderService.UpdateAsync(record);

        // The cancellation path leaves changed false, so the order is saved and logged here only
        // after one of the shipping or completion branches.
        if (!changed)
            return;

        await _orderService.UpdateOrderAsync(order);
        await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Information,
            $"TikTok order {record.TikTokOrderId} updated to {newStatus}. NopCommerce order {order.CustomOrderNumber} is now {order.OrderStatus}/{order.PaymentStatus}/{order.ShippingStatus}", null,
            order.Id, 0, record.TikTokOrderId);
    }

    #endregion
}
