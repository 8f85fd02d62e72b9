/*
 * Keeps local TikTok listing rows in step with what TikTok reports, and adds small helpers that
 * the upload and refresh runs share. RefreshProductAsync loads every row that shares the listing's
 * TikTok product ID and fetches that product once. It then writes status, audit data and SKU IDs
 * back to each row. When TikTok answers with a not-found code, it instead clears the TikTok IDs
 * and logs the rows as ready for recreation. GroupByAccountAsync splits rows by active account for
 * the manual runs, and LogRateLimitAsync flags a rate limit on the shared run result.
 */
using System.Security.Cryptography;
using FluentValidation;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// TikTok Shop integration manager
/// </summary>
public partial class TikTokShopManager
{
    #region Methods

    /// <summary>
    /// Refresh a TikTok product status and mark listings removed when TikTok no longer has the product
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <param name="listing">Listing row that contains the TikTok product ID</param>
    /// <returns>Error message or null</returns>
    protected virtual async Task<string> RefreshProductAsync(TikTokShopAccount account, TikTokShopListing listing)
    {
        // A row that was never uploaded has nothing to look up, so it counts as success without
        // any TikTok call.
        if (string.IsNullOrEmpty(listing.TikTokProductId))
        {
            return null;
        }

        // All variant rows of one TikTok product are updated together from the single product
        // response fetched below.
        var rows = await _listingService.GetListingsByTikTokProductIdAsync(account.Id, listing.TikTokProductId);
        if (!rows.Any())
        {
            // If the lookup returns nothing, only the passed row is refreshed.
            rows = new List<TikTokShopListing> { listing };
        }

        // Uses the instance held in rows when there is one, so the final status check and log see
        // what the loop below wrote.
        listing = rows.FirstOrDefault(row => row.Id == listing.Id) ?? listing;

        var response = await _httpClient.GetProductAsync(account, listing.TikTokProductId);
        // Runs before any row is changed, so if this call throws, no listing is updated.
        ThrowIfRateLimited(response);

        var utcNow = DateTime.UtcNow;
        // Not-found codes are handled before other failures. The rows become Removed with the
        // TikTok IDs, status and hash cleared, so they no longer point at a product TikTok no
        // longer has.
        if (!response.IsSuccess && TikTokShopDefaults.ProductNotFoundErrorCodes.Contains(response.Code))
        {
            foreach (var row in rows)
            {
                row.LastStatusCheckUtc = utcNow;
                row.Status = TikTokShopListingStatus.Removed;
                row.LastError = "The product was not found in TikTok.";
                row.TikTokProductId = null;
                row.TikTokSkuId = null;
                row.TikTokStatus = null;
                row.DataHash = null;
                await _listingService.UpdateListingAsync(row);
            }

            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Warning,
                $"Listing for SKU {listing.Sku} no longer exists in TikTok and is ready for recreation.", response.FormatDetails(), 0, listing.ProductId, listing.Sku);

            return null;
        }

        // Other failures leave every row untouched and return the error text, so a manual refresh
        // counts this target as failed.
        if (!response.IsSuccess || response.Data == null)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error,
                $"Error loading TikTok product details for SKU {listing.Sku}: {response.Error}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);

            return response.Error ?? "Unknown error.";
        }

        var product = response.Data;
        // Either field may carry the status; Status wins when both are set.
        var tikTokStatus = product.Status ?? product.ProductStatus;
        var status = GetListingStatus(tikTokStatus);
        var auditStatus = product.Audit?.Status;
        var error = (string)null;
        var issues = (string)null;

        // Only the first audit failure becomes the short error, and the full list goes into
        // LastIssues as indented JSON. For position "title", reasons ["too long"] and no
        // suggestions, the text "title: too long - " is trimmed to "title: too long".
        if (status == TikTokShopListingStatus.Error)
        {
            var issue = product.AuditFailedReasons?.FirstOrDefault();
            error = issue != null
                ? $"{issue.Position}: {string.Join(", ", issue.Reasons ?? new List<string>())} - {string.Join(", ", issue.Suggestions ?? new List<string>())}".Trim(' ', '-')
                : "TikTok reported a product audit issue.";
            issues = JsonConvert.SerializeObject(new
            {
                audit_failed_reasons = product.AuditFailedReasons
            }, Formatting.Indented);
        }
        else if (status == TikTokShopListingStatus.Inactive)
        {
            error = $"TikTok product status is {tikTokStatus}";
        }

        // Captured before the loop overwrites the status, for the change check in the final log
        // step.
        var previousStatus = listing.Status;
        foreach (var row in rows)
        {
            row.LastStatusCheckUtc = utcNow;
            row.TikTokStatus = CommonHelper.EnsureMaximumLength(tikTokStatus, 30);
            row.AuditStatus = CommonHelper.EnsureMaximumLength(auditStatus, 20);

            // Rows in a recovery state keep their status and error. Pending, Abandoned and Skipped
            // rows always keep theirs. Error rows keep theirs only while a retry is scheduled, and
            // Removed rows keep theirs unless TikTok now reports Active. For example, a Removed
            // row whose product comes back Active is overwritten to Active, while a Removed row
            // seen as Inactive stays Removed.
            var preserveRecovery = row.Status is TikTokShopListingStatus.Pending or TikTokShopListingStatus.Abandoned or TikTokShopListingStatus.Skipped
                || (row.Status == TikTokShopListingStatus.Error && row.NextAttemptOnUtc.HasValue)
                || (row.Status == TikTokShopListingStatus.Removed && status != TikTokShopListingStatus.Active);
            if (!preserveRecovery)
            {
                row.Status = status;
                row.LastError = error;
                row.LastIssues = issues;
                if (status == TikTokShopListingStatus.Error)
                {
                    // Clearing NextAttemptOnUtc means that, under the preserve rule above, this
                    // Error row is overwritten again on every later refresh.
                    row.NextAttemptOnUtc = null;
                }
            }

            // Combination rows are matched to a TikTok SKU first by exact, case-sensitive seller
            // SKU, then by the stored TikTok SKU ID. Preserved rows skip this matching.
            if (!row.IsParent && row.CombinationId > 0 && product.Skus != null && !preserveRecovery)
            {
                var sku = product.Skus.FirstOrDefault(item => string.Equals(item.SellerSku, row.Sku, StringComparison.InvariantCulture))
                    ?? product.Skus.FirstOrDefault(item => !string.IsNullOrEmpty(row.TikTokSkuId) && item.Id == row.TikTokSkuId);

                if (sku == null)
                {
                    // A combination missing from the product response is marked Removed and its
                    // hash cleared, while its TikTok product ID stays set.
                    row.Status = TikTokShopListingStatus.Removed;
                    row.LastError = "TikTok no longer has this combination SKU.";
                    row.DataHash = null;
                }
                else
                {
                    row.TikTokSkuId = CommonHelper.EnsureMaximumLength(sku.Id, 50);
                    // An inactive SKU only demotes a row that is otherwise Active; Error and
                    // Removed statuses are left as they are.
                    if (string.Equals(sku.StatusInfo?.Status, "INACTIVE", StringComparison.InvariantCultureIgnoreCase)
                        && row.Status == TikTokShopListingStatus.Active)
                    {
                        row.Status = TikTokShopListingStatus.Inactive;
                        row.LastError = "TikTok combination SKU is inactive.";
                    }
                }
            }
            else if (!row.IsParent && row.CombinationId == 0 && string.IsNullOrEmpty(row.TikTokSkuId))
            {
                // A simple-product row with no SKU ID takes the first SKU's ID. Once set, later
                // refreshes here do not change it.
                row.TikTokSkuId = CommonHelper.EnsureMaximumLength(product.Skus?.FirstOrDefault()?.Id, 50);
            }

            await _listingService.UpdateListingAsync(row);
        }

        // Rejection is read from the audit block, not the listing status, so it gets its own
        // warning next to the status log below.
        if (string.Equals(auditStatus, "REJECTED", StringComparison.InvariantCultureIgnoreCase))
        {
            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Warning,
                $"Listing for SKU {listing.Sku} is not approved. Pre-approval rejected reasons: {string.Join(", ", product.Audit?.PreApprovedReasons ?? new List<string>())}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
        }

        // A log entry is written when the status changed, and also on every refresh that leaves
        // the listing Inactive or Error, so ongoing problems keep showing up.
        if (previousStatus != listing.Status
            || listing.Status is TikTokShopListingStatus.Inactive or TikTokShopListingStatus.Error)
        {
            var logLevel = listing.Status == TikTokShopListingStatus.Active ? TikTokShopLogLevel.Information : TikTokShopLogLevel.Warning;
            await _logService.LogAsync(account, TikTokShopLogType.Listing, logLevel,
                $"Listing for SKU {listing.Sku} status: {listing.Status} (TikTok product {listing.TikTokProductId}, status {tikTokStatus}, audit {auditStatus})" +
                (string.IsNullOrEmpty(listing.LastError) ? string.Empty : $": {listing.LastError}"), response.FormatDetails(), 0, listing.ProductId, listing.Sku);
        }

        return null;
    }

    /// <summary>
    /// Mark matching listings as removed
    /// </summary>
    /// <param name="rows">Listing rows</param>
    /// <param name="tikTokStatus">TikTok status</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task MarkRemovedAsync(IList<TikTokShopListing> rows, string tikTokStatus)
    {
        // Price, quantity, hash, errors and retry counters are reset along with the status, so
        // nothing from the earlier listing carries over. The TikTok product and SKU IDs are left
        // unchanged.
        foreach (var row in rows)
        {
            row.Status = TikTokShopListingStatus.Removed;
            row.TikTokStatus = tikTokStatus;
            row.DataHash = null;
            row.LastPrice = null;
            row.LastQuantity = null;
            row.LastError = null;
            row.LastIssues = null;
            row.Attempts = 0;
            row.NextAttemptOnUtc = null;

            await _listingService.UpdateListingAsync(row);
        }
    }

    /// <summary>
    /// Group listing rows by active account
    /// </summary>
    /// <param name="listings">Listing rows</param>
    /// <returns>A task that contains account groups</returns>
    protected virtual async Task<IList<(TikTokShopAccount Account, IList<TikTokShopListing> Listings)>> GroupByAccountAsync(IList<TikTokShopListing> listings)
    {
        var result = new List<(TikTokShopAccount Account, IList<TikTokShopListing> Listings)>();
        // Only active accounts are in this dictionary, and rows that belong to any other account
        // are dropped silently below.
        var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

        // Groups follow the order in which each account first appears in the input.
        foreach (var group in listings.GroupBy(listing => listing.AccountId))
        {
            if (!accounts.TryGetValue(group.Key, out var account))
            {
                continue;
            }

            result.Add((account, group.ToList()));
        }

        return result;
    }

    /// <summary>
    /// Log a rate limit and flag it in the run result
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <param name="logType">Log type</param>
    /// <param name="exception">Rate limit exception</param>
    /// <param name="result">Run result</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task LogRateLimitAsync(TikTokShopAccount account, TikTokShopLogType logType,
        TikTokShopRateLimitException exception, TikTokShopRunResult result)
    {
        // Only flags the result; the caller's catch block is what ends that account's work.
        result.RateLimited = true;

        await _logService.LogAsync(account, logType, TikTokShopLogLevel.Warning,
            $"TikTok rate limit reached for {account.Name}: {exception.Message}");
    }

    #endregion
}
