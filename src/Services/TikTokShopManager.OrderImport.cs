/*
 * Imports TikTok Shop orders for one account and keeps already tracked orders up to date.
 * ImportAccountOrdersAsync pages through orders updated in a time window, looks up the stored
 * record for each order and passes the order to ImportOrderAsync, which refreshes, skips, creates
 * or marks it failed. ReconcileOrdersAsync fetches details again for tracked records in chunks.
 * WarnRefreshTokenExpiryAsync throttles its warning through the _refreshTokenWarnings map.
 * Rate-limit exceptions pass straight through to the caller, and the account's sync watermark
 * moves forward only when every page was read and no order import failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    /// <summary>
    /// Returns true only when importing a new order threw a non-rate-limit exception and no store
    /// order was linked. The caller then holds back the watermark so the order is fetched again.
    /// Success, skips and sync failures on orders that are already imported all return false.
    /// </summary>
    protected virtual async Task<bool> ImportOrderAsync(TikTokShopAccount account,
        TikTokShopRegionInfo region,
        TikTokOrder tikTokOrder,
        TikTokShopOrder record,
        TikTokShopRunResult result)
    {
        // An order without an ID is not counted in any result counter.
        if (string.IsNullOrWhiteSpace(tikTokOrder.Id))
            return false;

        // The status is trimmed and upper-cased so the comparison with the defaults ignores case
        // and spacing. A null status stays null.
        var normalizedStatus = tikTokOrder.Status?.Trim().ToUpperInvariant();
        var notImportedStatus = TikTokShopDefaults.NotImportedOrderStatuses.Contains(normalizedStatus);
        // An unknown order in a status that is not imported is ignored without a record or a
        // counter. A known record goes on so that its stored data is refreshed.
        if (record is null && notImportedStatus)
            return false;

        // Past this point, each path adds to exactly one of Succeeded, Skipped or Failed, unless a
        // rate-limit exception ends the run.
        result.Processed++;

        try
        {
            // An order that is already imported is refreshed instead of created again, and its
            // pending cancellation request is handled.
            if (record?.ImportStatus == TikTokShopOrderImportStatus.Imported && record.OrderId > 0)
            {
                // Keep details for an already imported order current while it remains eligible for status/tracking sync.
                await UpdateImportedOrderAsync(account, record, tikTokOrder);
                await HandleCancellationRequestAsync(account, record);
                result.Succeeded++;

                return false;
            }

            // A skipped record only has its TikTok data refreshed and is never retried here.
            // RetryImportAsync deletes such a record so that the next run treats the order as new.
            if (record?.ImportStatus == TikTokShopOrderImportStatus.Skipped)
            {
                ApplyOrderData(record, tikTokOrder);
                await _tikTokOrderService.UpdateAsync(record);
                result.Skipped++;

                return false;
            }

            // This is reached only with an existing record in another state, such as Failed,
            // because unknown orders in these statuses returned earlier.
            if (notImportedStatus)
            {
                result.Skipped++;

                return false;
            }

            // Saving a Skipped record that needs no tracking stops the cancelled order from being
            // attempted on later runs.
            if (normalizedStatus == TikTokShopDefaults.StatusCancelled)
            {
                await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Skipped, 0, TikTokShopTrackingStatus.NotRequired, "Order was cancelled before it was imported.");
                result.Skipped++;
                return false;
            }

            var createdUtc = TikTokShopHttpClient.FromUnixTime(tikTokOrder.CreateTime);

            // If the account has no import start date, no orders are filtered by creation time.
            if (account.ImportOrdersFromUtc.HasValue && createdUtc < account.ImportOrdersFromUtc.Value)
            {
                await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Skipped, 0, TikTokShopTrackingStatus.NotRequired, "Order was created before the account import start date.");
                result.Skipped++;
                return false;
            }

            if (IsFulfilledByTikTok(tikTokOrder) && !account.ImportFbtOrders)
            {
                await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Skipped, 0, TikTokShopTrackingStatus.NotRequired, "Fulfilled-by-TikTok orders are disabled for this account.");
                result.Skipped++;
                return false;
            }

            if (tikTokOrder.IsSampleOrder)
            {
                await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Skipped, 0, TikTokShopTrackingStatus.NotRequired, "Sample orders are not imported into nopCommerce.");
                result.Skipped++;
                return false;
            }

            // CreateOrderAsync returns the record, which may now be Skipped or Blocked with the
            // reason in LastError.
            record = await CreateOrderAsync(account, region, tikTokOrder, record);

            if (record.ImportStatus is TikTokShopOrderImportStatus.Skipped or TikTokShopOrderImportStatus.Blocked)
            {
                await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Warning,
                    $"TikTok Shop order {record.TikTokOrderId} was skipped: {record.LastError}",
                    null, 0, 0, record.TikTokOrderId);
                result.Skipped++;
                return false;
            }
            else
            {
                // Cancellation requests are also checked for a newly created order.
                await HandleCancellationRequestAsync(account, record);
                result.Succeeded++;
                return false;
            }
        }
        catch (Exception ex) when (ex is not TikTokShopRateLimitException)
        {
            // Rate-limit exceptions are excluded by the filter above and stop the whole account
            // run.
            result.Failed++;
            // The record is read again from storage so that its latest saved state, not the
            // parameter, decides the path below.
            var current = await _tikTokOrderService.GetByTikTokOrderIdAsync(tikTokOrder.Id);
            // When a store order already exists, this counts as a sync failure. The error is
            // stored but the record keeps its status, and false is returned so the watermark can
            // still move forward.
            if (current?.OrderId > 0)
            {
                current.LastError = CommonHelper.EnsureMaximumLength($"Sync failed: {ex.Message}", 4000);
                await _tikTokOrderService.UpdateAsync(current);
                await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Error,
                    $"TikTok Shop order {tikTokOrder.Id} sync failed: {ex.Message}", ex.ToString(), current.OrderId, 0, tikTokOrder.Id);

                return false;
            }

            // Without a linked order, the record is saved as Failed and true is returned, so the
            // next run searches the same window again.
            await SaveOrderRecordAsync(account, current, tikTokOrder, TikTokShopOrderImportStatus.Failed, 0, TikTokShopTrackingStatus.NotRequired, ex.Message);
            await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Error,
                $"TikTok Shop order {tikTokOrder.Id} failed: {ex.Message}", ex.ToString(), 0, 0, tikTokOrder.Id);

            return true;
        }
    }

    /// <summary>
    /// Searches orders updated between the window start and the start of this run, page by page. It
    /// sets LastOrdersSyncUtc to the run start only if nothing went wrong.
    /// </summary>
    protected virtual async Task ImportAccountOrdersAsync(TikTokShopAccount account, TikTokShopRunResult result)
    {
        var region = TikTokShopAccountService.GetRegion(account);
        if (region is null)
        {
            result.Errors.Add(account.Name + ": invalid region.");
            return;
        }

        var runStartUtc = DateTime.UtcNow;
        // The window starts at the last sync, or else the import start date, or else the account
        // creation date. The overlap is subtracted from it. For example, a last sync at 10:00 with
        // a 10-minute overlap starts the search at 09:50.
        var fromUtc = (account.LastOrdersSyncUtc ?? account.ImportOrdersFromUtc ?? account.CreatedOnUtc) - TikTokShopDefaults.OrdersOverlap;
        // The window never begins earlier than MaxOrdersAge before the run start, however old the
        // watermark is.
        var oldestAllowedUpdateUtc = runStartUtc - TikTokShopDefaults.MaxOrdersAge;
        if (fromUtc < oldestAllowedUpdateUtc)
            fromUtc = oldestAllowedUpdateUtc;

        // The window includes its start and excludes its end, in Unix seconds. runStartUtc also
        // becomes the next watermark, so orders updated during this run fall into the next window.
        var request = new SearchOrdersRequest
        {
            UpdateTimeGe = TikTokShopHttpClient.ToUnixTime(fromUtc),
            UpdateTimeLt = TikTokShopHttpClient.ToUnixTime(runStartUtc)
        };

        var allFetchedOrdersSucceeded = true;
        string pageToken = null;
        for (var orderPage = 0; ; orderPage++)
        {
            // Reaching the page cap keeps the watermark where it is, so the next run starts from
            // the same point and can read the remaining pages.
            if (orderPage >= TikTokShopDefaults.MaxOrderPagesPerRun)
            {
                allFetchedOrdersSucceeded = false;
                break;
            }

            var response = await _httpClient.SearchOrdersAsync(account, request, pageToken);
            ThrowIfRateLimited(response);
            // A failed page ends the paging. Orders already handled keep their changes, but the
            // watermark does not move.
            if (!response.IsSuccess)
            {
                allFetchedOrdersSucceeded = false;
                result.Errors.Add(account.Name + ": " + response.Error);
                await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Error,
                    "Could not load TikTok Shop orders: " + response.Error, response.FormatDetails());

                break;
            }

            var tikTokOrders = response.Data?.Orders ?? new List<TikTokOrder>();
            // Records are loaded in one batch for the whole page, and the dictionary is then
            // looked up by trimmed ID.
            var records = await _tikTokOrderService.GetByTikTokOrderIdsAsync(tikTokOrders.Select(order => order.Id).ToList());
            foreach (var tikTokOrder in tikTokOrders)
            {
                TikTokShopOrder record = null;
                if (!string.IsNullOrWhiteSpace(tikTokOrder.Id))
                    records.TryGetValue(tikTokOrder.Id.Trim(), out record);

                // A TikTok order ID already owned by another account must not be imported into this store.
                if (record is not null && record.AccountId != account.Id)
                    continue;

                // A true result means a new order failed, which blocks the watermark update.
                if (await ImportOrderAsync(account, region, tikTokOrder, record, result))
                    allFetchedOrdersSucceeded = false;
            }

            pageToken = response.Data?.NextPageToken;
            // An empty page also ends the loop, so a token that keeps coming back with no orders
            // cannot make it run forever.
            if (string.IsNullOrEmpty(pageToken) || !tikTokOrders.Any())
                break;
        }

        if (allFetchedOrdersSucceeded)
        {
            account.LastOrdersSyncUtc = runStartUtc;
            await _accountService.UpdateAccountAsync(account);
        }
    }

    /// <summary>
    /// Loads up to ReconciliationBatchSize tracked records for the account and requests their
    /// details in chunks of MaxOrderIdsPerDetailCall.
    /// </summary>
    protected virtual async Task ReconcileOrdersAsync(TikTokShopAccount account)
    {
        var orderRecords = await _tikTokOrderService.GetOrdersForReconciliationAsync(account.Id,
            DateTime.UtcNow - TikTokShopDefaults.ReconciliationAge, TikTokShopDefaults.ReconciliationBatchSize);

        foreach (var chunk in orderRecords.Chunk(TikTokShopDefaults.MaxOrderIdsPerDetailCall))
        {
            var response = await _httpClient.GetOrdersAsync(account,
                chunk.Select(record => record.TikTokOrderId).ToList());
            ThrowIfRateLimited(response);
            // A failed chunk ends reconciliation for this run. Chunks that were already processed
            // keep their updates.
            if (!response.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Error,
                    "Could not reconcile TikTok Shop order changes: " + response.Error, response.FormatDetails());

                break;
            }

            // Duplicate IDs are grouped without regard to case and the first one is kept, so
            // ToDictionary cannot throw on a repeated key.
            var tikTokOrders = (response.Data?.Orders ?? new List<TikTokOrder>())
                .Where(order => !string.IsNullOrEmpty(order.Id))
                .GroupBy(order => order.Id, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            foreach (var record in chunk)
            {
                // A returned order is refreshed, its cancellation request is handled, and
                // UpdatedOnUtc is stamped.
                if (tikTokOrders.TryGetValue(record.TikTokOrderId, out var tikTokOrder))
                {
                    await UpdateImportedOrderAsync(account, record, tikTokOrder);
                    await HandleCancellationRequestAsync(account, record);
                    record.UpdatedOnUtc = DateTime.UtcNow;
                    await _tikTokOrderService.UpdateAsync(record);

                    continue;
                }

                // An order that was not returned has tracking set to NotRequired. A note is added
                // only if the store order still exists and is not deleted.
                record.TrackingStatus = TikTokShopTrackingStatus.NotRequired;
                await _tikTokOrderService.UpdateAsync(record);
                var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                if (order is not null && !order.Deleted)
                {
                    await AddOrderNoteAsync(record.OrderId,
                        $"TikTok Shop order {record.TikTokOrderId} was not returned in the latest order-change sync.");
                }
            }
        }
    }

    /// <summary>
    /// Logs a warning when the refresh token expires within RefreshTokenWarningDays, which includes
    /// tokens that have already expired. The warning is logged at most once per 24 hours per
    /// account, tracked in _refreshTokenWarnings.
    /// </summary>
    protected virtual async Task WarnRefreshTokenExpiryAsync(TikTokShopAccount account)
    {
        if (account.RefreshTokenExpiresOnUtc is null || account.RefreshTokenExpiresOnUtc > DateTime.UtcNow.AddDays(TikTokShopDefaults.RefreshTokenWarningDays))
            return;

        if (_refreshTokenWarnings.TryGetValue(account.Id, out var lastWarning) && lastWarning > DateTime.UtcNow.AddDays(-1))
            return;

        // The timestamp is recorded before logging, so a log call that throws does not cause a
        // repeat warning within the day.
        _refreshTokenWarnings[account.Id] = DateTime.UtcNow;

        await _logService.LogAsync(account, TikTokShopLogType.Security, TikTokShopLogLevel.Warning,
            $"The authorization token for TikTok Shop account {account.Name} expires on {account.RefreshTokenExpiresOnUtc.Value:yyyy-MM-dd} UTC. Refresh the app authorization before expiry.");
    }
}
