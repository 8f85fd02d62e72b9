/*
 * Sends seller-side cancellations of TikTok Shop orders for one account. For each record from
 * GetOrdersForCancellationAsync, it checks the linked shop order, probes TikTok's after-sale
 * eligibility, picks a cancellation reason TikTok offers and sends the cancel request. Probe or
 * cancel failures go through FailCancellationAsync and the loop moves on. Success stores the
 * returned cancel id and status, then adds an order note and a log entry. No exception is caught
 * inside the loop, so anything thrown, including from the rate-limit checks, ends the run for the
 * remaining orders.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using LanguageEntity = Nop.Core.Domain.Localization.Language;
using LocalizedEntity = Nop.Core.Domain.Localization.LocalizedProperty;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    #region public methods

    /// <summary>Loads orders for cancellation, validates each against the eligibility endpoint, then submits approved reasons.</summary>
    public async Task SendCancellationsAsync(TikTokShopAccount account)
    {
        var orders = await _tikTokOrderService.GetOrdersForCancellationAsync(account.Id);
        
        foreach (var order in orders)
        {
            var nopOrder = await _orderService.GetOrderByIdAsync(order.OrderId);
            // A record whose shop order no longer exists has its CancellationStatus cleared and is
            // skipped without calling TikTok.
            if (nopOrder is null)
            {
                order.CancellationStatus = null;
                await _tikTokOrderService.UpdateAsync(order);
                continue;
            }

            var eligibility = await _httpClient.GetAftersaleEligibilityAsync(account, order.TikTokOrderId);
            ThrowIfRateLimited(eligibility);
            if (!eligibility.IsSuccess)
            {
                await FailCancellationAsync(account, order, eligibility.Error, eligibility.FormatDetails());
                continue;
            }

            // Eligibility comes per SKU and per line item. The rows are flattened and only those
            // for the cancel request type (matched ignoring case) are kept, so other after-sale
            // types do not count.
            var rows = (eligibility.Data?.SkuEligibility ?? [])
                .SelectMany(sku => sku.LineItemEligibility ?? [])
                .Where(entry => string.Equals(entry.RequestType, TikTokShopDefaults.CancelRequestType,
                    StringComparison.InvariantCultureIgnoreCase)).ToList();

            var eligibleRows = rows.Where(entry => entry.Eligible).ToList();
            // If no line item is eligible, no cancel request is sent. The distinct, non-blank
            // ineligibility reasons are appended to the failure text, so reasons A, A and B yield
            // " Reason: A; B.".
            if (eligibleRows.Count == 0)
            {
                var reasons = rows.Select(entry => entry.IneligibleReason)
                    .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct().ToList();
                await FailCancellationAsync(account, order,
                    $@"Eligibility probe did not return any eligible line items.{(reasons.Any() == true ? $@" Reason: {string.Join("; ", reasons)}." : string.Empty)}",
                    eligibility.FormatDetails());
                continue;
            }

            // Reason names offered by all eligible line items are merged, with blanks dropped and
            // duplicates removed in first-seen order.
            var reasonNames = eligibleRows.SelectMany(entry => entry.AvailableReasonNames ?? [])
                .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().ToList();

            // Prefer the account's configured reason when TikTok actually offers it
            // for this order; otherwise fall back to the first reason TikTok returned.
            var preferredReason = string.IsNullOrWhiteSpace(account.CancellationReason)
                ? TikTokShopDefaults.DefaultCancellationReason
                : account.CancellationReason.Trim();
            // Example: offered names "Out of stock" and "Buyer request" with a configured "buyer
            // request" yield "Buyer request" in TikTok's own casing. If nothing matches, the first
            // offered name is sent. Only when TikTok offered none is the preferred reason sent as
            // is.
            var reason = reasonNames.FirstOrDefault(name =>
                             string.Equals(name, preferredReason, StringComparison.InvariantCultureIgnoreCase))
                         ?? reasonNames.FirstOrDefault()
                         ?? preferredReason;

            var cancelResponse = await _httpClient.CancelOrderAsync(account, new CancelOrderRequest
            {
                OrderId = order.TikTokOrderId,
                CancelReason = reason
            });

            ThrowIfRateLimited(cancelResponse);

            if (!cancelResponse.IsSuccess)
            {
                await FailCancellationAsync(account, order, cancelResponse.Error, cancelResponse.FormatDetails());
                continue;
            }

            // The cancel id is truncated to 50 characters. The status moves to sent and tracking
            // to not required, since a cancelled order will not ship.
            order.CancelId = CommonHelper.EnsureMaximumLength(cancelResponse.Data?.CancelId, 50);
            order.CancellationStatus = TikTokShopDefaults.CancellationSent;
            order.TrackingStatus = TikTokShopTrackingStatus.NotRequired;
            await _tikTokOrderService.UpdateAsync(order);

            // The note and log are attached to the shop order id, and the TikTok order id is
            // passed as the log's sku value.
            await AddOrderNoteAsync(nopOrder.Id,
                $@"TikTok Shop cancel accepted (status: {cancelResponse.Data?.CancelStatus}, reason: {reason})");
            await _logService.LogAsync(account, TikTokShopLogType.Cancel, TikTokShopLogLevel.Information,
                $@"TikTok Shop order {order.TikTokOrderId} cancelled (cancel_id {cancelResponse.Data?.CancelId}, status {cancelResponse.Data?.CancelStatus}, reason {reason})",
                cancelResponse.FormatDetails(), nopOrder.Id, sku: order.TikTokOrderId);
        }
    }
    #endregion
}
