/*
 * Pushes the shipped store shipments of one TikTok Shop order to TikTok Shop, one shipment at a
 * time in ascending Id order. Each shipment is matched to the plugin's order items and checked for
 * a valid tracking number and a resolved shipping provider. It is then sent either by marking its
 * line items as shipped or by shipping their whole package, depending on the region's ship flow.
 * Generic attributes on each handled shipment make later runs skip it. The loop stops at the first
 * invalid tracking number or error. Errors go to FailTrackingAsync; otherwise the record's
 * tracking status is recomputed from all its items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    /// <summary>
    /// Send order tracking to TikTok Shop
    /// Returns the number of sent shipments and an error message, if any
    /// </summary>
    protected virtual async Task<(int sent, string error)> SendOrderTrackingAsync(TikTokShopAccount account, TikTokShopOrder record)
    {
        // An order that is missing, deleted or cancelled needs no tracking, so the record is saved
        // as NotRequired and nothing is sent.
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            record.TrackingStatus = TikTokShopTrackingStatus.NotRequired;
            await _tikTokOrderService.UpdateAsync(record);
            return (0, null);
        }

        // Without a region this returns an error without changing the record, so no attempt is
        // counted.
        var region = TikTokShopAccountService.GetRegion(account);
        if (region == null)
            return (0, "TikTok Shop is not authorized for this account.");

        var items = await _tikTokOrderService.GetItemsAsync(record.Id);
        // Only shipments with a shipped date are sent. Ordering by Id keeps the processing order
        // stable across retries.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            .Where(shipment => shipment.ShippedDateUtc.HasValue)
            .OrderBy(shipment => shipment.Id)
            .ToList();

        var sent = 0;
        string error = null;
        // Set when a failure should not be retried. FailTrackingAsync then leaves no next attempt
        // time and never abandons the record.
        var permanent = false;
        // Holds the invalid tracking number message. Unlike error, it does not fail the record; it
        // is stored as LastError while the status is recomputed normally.
        string waiting = null;

        foreach (var shipment in shipments)
        {
            //skip shipments already sent, which prevents duplicate packages on retries
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(shipment, TikTokShopDefaults.ShipmentSentAttribute)) ||
                !string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(shipment, TikTokShopDefaults.ShipmentPackageIdAttribute)))
                continue;

            // Each shipment item claims up to its Quantity of line items with the same OrderItemId
            // that are not shipped, not cancelled and not already claimed by this shipment.
            // Example: a shipment item with Quantity 2 and three matching free line items takes
            // the first two. A second shipment item for the same OrderItemId then takes only the
            // third.
            var lineItems = new List<TikTokShopOrderItem>();
            foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
            {
                lineItems.AddRange(items
                    .Where(item => item.OrderItemId == shipmentItem.OrderItemId && !item.ShippedByPlugin && !item.Cancelled && !lineItems.Contains(item))
                    .Take(shipmentItem.Quantity));
            }

            //shipments without matching items of this TikTok Shop order are not sent
            if (!lineItems.Any())
            {
                // The non-empty "n/a" marker makes the skip check at the top of the loop ignore
                // this shipment on later runs, so the warning is logged once.
                await _genericAttributeService.SaveAttributeAsync(shipment, TikTokShopDefaults.ShipmentSentAttribute, "n/a");
                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Warning,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber} has no items of this TikTok Shop order.", null, order.Id, sku: record.TikTokOrderId);
                continue;
            }

            var trackingNumber = shipment.TrackingNumber?.Trim() ?? string.Empty;
            // The trimmed number must lie within the configured length bounds and match
            // TrackingNumberRegex. If it does not, the loop stops, so later shipments wait as
            // well, and the record is not counted as failed.
            if (trackingNumber.Length < TikTokShopDefaults.MinTrackingNumberLength || trackingNumber.Length > TikTokShopDefaults.MaxTrackingNumberLength || !TrackingNumberRegex.IsMatch(trackingNumber))
            {
                waiting = $"Shipment #{shipment.Id} has an invalid tracking number.";
                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Warning,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber} has an invalid tracking number: {trackingNumber}.", null, order.Id, sku: record.TikTokOrderId);
                break;
            }

            // A provider that cannot be resolved is treated as permanent, so FailTrackingAsync
            // schedules no automatic retry.
            var (provider, providerError) = await ResolveProviderAsync(account, record, order);
            if (provider == null)
            {
                error = $"Shipment #{shipment.Id}: {providerError}";
                permanent = true;
                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Error,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber}: {providerError}", null, order.Id, sku: record.TikTokOrderId);
                break;
            }

            string packageId = null;
            var alreadyShipped = false;
            var wholePackage = false;
            string shipError = null;

            // Only regions whose ship flow is MarkPackageAsShipped try the line-item call first.
            // Every other flow goes straight to shipping the package.
            var useShipPackage = region.ShipFlow != TikTokShopShipFlow.MarkPackageAsShipped;
            string details = null;

            if (!useShipPackage)
            {
                //mark line items of one package as shipped in a single call
                var markShippedResponse = await _httpClient.MarkPackageAsShippedAsync(account, record.TikTokOrderId, new MarkPackageAsShippedRequest
                {
                    OrderLineItemIds = lineItems.Select(item => item.LineItemId).ToList(),
                    TrackingNumber = trackingNumber,
                    ShippingProviderId = provider.Id
                });

                ThrowIfRateLimited(markShippedResponse);
                details = markShippedResponse.FormatDetails();

                // On success, the package id returned by TikTok is stored on the items and on the
                // shipment attribute.
                if (markShippedResponse.IsSuccess)
                {
                    packageId = markShippedResponse.Data?.PackageId;

                    //log warnings from the successful call
                    if (!string.IsNullOrWhiteSpace(markShippedResponse.Data?.Warning?.Message))
                    {
                        await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Warning,
                            $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber}: {markShippedResponse.Data.Warning.Message}",
                            details, order.Id, sku: record.TikTokOrderId);
                    }
                }
                else if (markShippedResponse.Code == TikTokShopDefaults.RegionNotSupportedErrorCode)
                {
                    //some regions do not allow to mark packages as shipped - switch to shipping the whole package
                    useShipPackage = true;
                }
                else
                {
                    (shipError, alreadyShipped, permanent) = GetShipmentError(markShippedResponse);
                }
            }

            // Reached either for ship-package regions or after the region-not-supported fallback
            // above switched useShipPackage on.
            if (useShipPackage)
            {
                //the line items can be in different packages when packaging was arranged manually on TikTok Shop
                var packageIds = lineItems.Select(item => item.PackageId).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
                // Shipping a package requires all claimed line items to share exactly one
                // non-blank package id, compared case-insensitively. Example: "P1" and "p1"
                // collapse to one id. "P1" and "P2" give the different-packages error. Any blank
                // id gives the no-packages message.
                if (packageIds.Count != 1 || string.IsNullOrWhiteSpace(packageIds[0]))
                {
                    shipError = packageIds.Any(string.IsNullOrWhiteSpace)
                        ? "fulfillment order has no packages"
                        : $"line items belong to different packages: {string.Join(", ", packageIds)}.";
                }
                else
                {
                    packageId = packageIds[0];

                    //marking with self shipment also submits the tracking number
                    var shipResponse = await _httpClient.ShipPackageAsync(account, packageId, new ShipPackageRequest
                    {
                        SelfShipment = new SelfShipment
                        {
                            TrackingNumber = trackingNumber,
                            ShippingProviderId = provider.Id
                        }
                    });

                    ThrowIfRateLimited(shipResponse);
                    details = shipResponse.FormatDetails();

                    if (!shipResponse.IsSuccess)
                        (shipError, alreadyShipped, permanent) = GetShipmentError(shipResponse);

                    // Set even when the call failed, so an already-shipped reply still marks every
                    // item of that package.
                    wholePackage = true;
                }
            }

            // An already-shipped reply is not an error: the shipment is still recorded as sent,
            // and a note is added below.
            if (!string.IsNullOrEmpty(shipError) && !alreadyShipped)
            {
                error = $"Shipment #{shipment.Id}: {shipError}";
                //do not miss the package of other line items - log the error and stop processing
                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Error,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber}: {shipError}", details, order.Id, sku: record.TikTokOrderId);
                break;
            }

            //shipping a whole package also ships its other line items
            var shippedItems = wholePackage
                ? items.Where(item => !item.Cancelled && string.Equals(item.PackageId, packageId, StringComparison.InvariantCultureIgnoreCase)).ToList()
                : lineItems;

            // For a whole package, every non-cancelled item of the order with that package id is
            // marked, including items no shipment claimed; otherwise only the claimed items are
            // marked. The package id is cut to 50 characters when stored on an item.
            foreach (var item in shippedItems)
            {
                item.ShippedByPlugin = true;
                if (!string.IsNullOrEmpty(packageId))
                    item.PackageId = CommonHelper.EnsureMaximumLength(packageId, 50);
                await _tikTokOrderService.UpdateItemAsync(item);
            }

            // These two attributes are written only after the items are saved. Either one being
            // non-empty makes later runs skip the shipment.
            await _genericAttributeService.SaveAttributeAsync(shipment, TikTokShopDefaults.ShipmentPackageIdAttribute, string.IsNullOrEmpty(packageId) ? "n/a" : packageId);
            await _genericAttributeService.SaveAttributeAsync(shipment, TikTokShopDefaults.ShipmentSentAttribute, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

            sent++;

            if (alreadyShipped)
            {
                //the package is already marked as shipped on TikTok Shop
                await AddOrderNoteAsync(order.Id, $"Shipment #{shipment.Id} - {shipError}.");
                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Warning,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber}: {shipError}", details, order.Id, sku: record.TikTokOrderId);
            }
            else
            {
                await AddOrderNoteAsync(order.Id,
                    $"Shipment #{shipment.Id} is marked as shipped via \"{provider.Name}\" and tracking number {trackingNumber}.");

                // More shipped items than claimed ones means the package also carried items this
                // shipment did not cover, and the extra note records that.
                if (wholePackage && shippedItems.Count > lineItems.Count)
                {
                    await AddOrderNoteAsync(order.Id,
                        $"TikTok Shop: {region.DisplayName} does not split packages - the whole package \"{packageId}\" is marked as shipped " +
                        "together with line items which are not represented in this store.");
                }

                await _logService.LogAsync(account, TikTokShopLogType.Shipment, TikTokShopLogLevel.Information,
                    $"Shipment #{shipment.Id} of the order {order.CustomOrderNumber} is marked as shipped via \"{provider.Name}\" and tracking number {trackingNumber}, " +
                    $"{shippedItems.Count} line items (package \"{packageId}\").", details, order.Id, sku: record.TikTokOrderId);

                //do not duplicate details for further shipments of the same order
                details = null;
                shipError = null;
            }
        }

        // Shipments already sent earlier in this loop stay recorded. FailTrackingAsync counts the
        // attempt, and the sent count is still returned.
        if (!string.IsNullOrEmpty(error))
        {
            await FailTrackingAsync(record, error, permanent);
            return (sent, error);
        }

        // The status is Shipped only when the order has items and each one is shipped by the
        // plugin or cancelled, so an order with no items stays Waiting. Attempts and the next
        // attempt time are reset because this run did not fail.
        record.TrackingStatus = items.Any() && items.All(item => item.ShippedByPlugin || item.Cancelled) ? TikTokShopTrackingStatus.Shipped : TikTokShopTrackingStatus.Waiting;
        record.TrackingAttempts = 0;
        record.NextTrackingAttemptOnUtc = null;
        record.LastError = waiting;
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _tikTokOrderService.UpdateAsync(record);

        return (sent, null);
    }
}
