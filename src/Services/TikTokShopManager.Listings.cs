/*
 * Drives listing uploads and the admin actions on listings. UploadListingsAsync is the scheduled
 * or manual run. It checks the license, then for each active account it checks authorization,
 * queues products in automatic mode, uploads new rows, fills the remaining budget with changed
 * rows, and refreshes stale statuses. The admin actions queue products, force whole products back
 * to Pending and upload them, refresh chosen TikTok products, or set a manual category. Both
 * upload methods hold _listingUploadSemaphore while uploading, so they do not run at the same
 * time; RefreshListingsNowAsync does not take it.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    public virtual async Task<TikTokShopRunResult> UploadListingsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new TikTokShopRunResult();
        // Scheduled runs wait no time and report IsBusy if a run is already in progress; manual
        // runs wait up to ManualRunWait.
        if (!await _listingUploadSemaphore.WaitAsync(waitForRun ? TikTokShopDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            var accounts = await GetActiveAccountsAsync(accountId, null);
            foreach (var account in accounts)
            {
                try
                {
                    var authError = await CheckAuthorizationAsync(account, TikTokShopLogType.Listing);
                    if (!string.IsNullOrEmpty(authError))
                    {
                        result.Errors.Add(authError);
                        continue;
                    }

                    // Products are queued before the upload query, so rows queued now can be
                    // uploaded in the same run.
                    if (account.ListingMode == ListingMode.Automatic)
                        await EnqueueAutomaticAsync(account);

                    var now = DateTime.UtcNow;
                    // The per-run limit counts products, not rows, and is at least 1 even when the
                    // setting is zero or negative.
                    var limit = Math.Max(1, settings.ListingsPerRun);
                    var newListings = await _listingService.GetListingsToUploadAsync(account.Id, now, limit);
                    await UploadListingRowsAsync(account, newListings, true, result);
                    var newProductCount = newListings.Select(listing => listing.ProductId).Distinct().Count();
                    // Changed listings only use the budget that new uploads left. With a limit of
                    // 10 and new rows covering 4 products, up to 6 changed listings are requested.
                    if (newProductCount < limit)
                    {
                        var changedListings = await _listingService.GetChangedListingsAsync(account.Id, limit - newProductCount);
                        await UploadListingRowsAsync(account, changedListings, false, result);
                    }

                    // Rows whose last status check is older than StatusRefreshInterval are
                    // refreshed, at most StatusRefreshPerRun per account. Their error results are
                    // ignored here.
                    var refreshRows = await _listingService.GetListingsToRefreshAsync(account.Id, DateTime.UtcNow.Add(-TikTokShopDefaults.StatusRefreshInterval), TikTokShopDefaults.StatusRefreshPerRun);
                    foreach (var row in refreshRows)
                        await RefreshProductAsync(account, row);
                }
                catch (TikTokShopRateLimitException rateLimitException)
                {
                    // A rate limit ends this account's remaining steps, but the loop goes on with
                    // the next account.
                    await LogRateLimitAsync(account, TikTokShopLogType.Listing, rateLimitException, result);
                }
                catch (Exception exception)
                {
                    // Any other failure is recorded with the account name and logged, and the next
                    // account still runs.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error,
                        $"Automatic listing failed for {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            // Released in finally, so a run that throws does not block later runs.
            _listingUploadSemaphore.Release();
        }

        return result;
    }

    /// <summary>
    /// Adds the variations of the given products to the selected account's listing queue.
    /// </summary>
    public virtual async Task<(int ProductCount, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        // An unknown account returns zero with one error and queues nothing.
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null)
            return (0, new List<string> { "Selected TikTok Shop account was not found." });

        var queued = 0;
        var errors = new List<string>();
        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());
        foreach (var product in products)
        {
            var (inserted, productErrors) = await EnqueueProductAsync(account, product, true);
            // Counts products, not rows: a product counts once if any row was inserted for it.
            queued += inserted.Any() ? 1 : 0;
            errors.AddRange(productErrors);
        }

        if (errors.Any())
            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Warning,
                $"{errors.Count} issue(s) during manual product enqueue.", string.Join(Environment.NewLine, errors));

        return (queued, errors);
    }

    public virtual async Task<TikTokShopRunResult> UploadListingsNowAsync(IList<int> listingIds)
    {
        var result = new TikTokShopRunResult();
        // Rows with the skipped-SKU prefix are excluded both from the selection and from the
        // expanded products below.
        var rows = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => !listing.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture))
            .ToList();
        var selected = new List<TikTokShopListing>();
        foreach (var target in rows.Select(listing => (listing.AccountId, listing.ProductId)).Distinct())
        {
            // Expand selected rows to whole products.
            var variants = await _listingService.GetListingsByProductAsync(target.ProductId, target.AccountId);
            foreach (var variant in variants.Where(listing => !listing.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)))
            {
                // Each variant is reset to Pending with its attempts cleared and is saved right
                // away. This happens before the size, license and busy checks below, so the reset
                // stays even if the method returns early.
                variant.Status = TikTokShopListingStatus.Pending;
                variant.Attempts = 0;
                variant.NextAttemptOnUtc = null;
                await _listingService.UpdateListingAsync(variant);
                selected.Add(variant);
            }
        }

        if (!selected.Any())
            return result;
        // When more products than MaxRowsPerAdminRequest are selected, nothing is uploaded and
        // Skipped holds the product count.
        if (selected.Select(listing => listing.ProductId).Distinct().Count() > TikTokShopDefaults.MaxRowsPerAdminRequest)
        {
            result.Skipped = selected.Select(listing => listing.ProductId).Distinct().Count();
            return result;
        }
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }
        // Waits up to ManualRunWait for a running upload to finish, and reports IsBusy on timeout.
        if (!await _listingUploadSemaphore.WaitAsync(TikTokShopDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }
        try
        {
            // Rows of accounts that are no longer active drop out in GroupByAccountAsync, and a
            // rate limit stops only the account it hit.
            foreach (var group in await GroupByAccountAsync(selected))
            {
                try
                {
                    await UploadListingRowsAsync(group.Account, group.Listings, true, result);
                }
                catch (TikTokShopRateLimitException rateLimitException)
                {
                    await LogRateLimitAsync(group.Account, TikTokShopLogType.Listing, rateLimitException, result);
                }
            }
        }
        finally
        {
            _listingUploadSemaphore.Release();
        }
        return result;
    }

    /// <summary>
    /// Adds every variation of the product to the selected account's upload list and uploads it right away.
    /// </summary>
    public virtual async Task<TikTokShopRunResult> UploadProductNowAsync(int accountId, int productId)
    {
        // Enqueue errors do not stop the upload; they are appended to its result afterwards. The
        // upload covers every row the product now has for the account.
        var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });
        var rows = await _listingService.GetListingsByProductAsync(productId, accountId);
        var result = await UploadListingsNowAsync(rows.Select(listing => listing.Id).ToList());
        foreach (var error in errors)
            result.Errors.Add(error);
        return result;
    }

    public virtual async Task<TikTokShopRunResult> RefreshListingsNowAsync(IList<int> listingIds)
    {
        var result = new TikTokShopRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }
        var rows = await _listingService.GetListingsByIdsAsync(listingIds);
        // Picks one refresh per account and TikTok product. Ordering by the boolean descending
        // puts the CombinationId 0 row first, so that row is preferred. The list is capped at
        // MaxRowsPerAdminRequest.
        var uniqueTargets = rows.Where(listing => !string.IsNullOrEmpty(listing.TikTokProductId))
            .GroupBy(listing => (listing.AccountId, listing.TikTokProductId))
            .Select(group => group.OrderByDescending(listing => listing.CombinationId == 0).First())
            .Take(TikTokShopDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Skipped counts rows with no TikTok product ID plus the distinct targets cut by the cap.
        // With 5 rows, one without an ID and four covering 3 products, and a cap of 2, Skipped is
        // 1 + 3 - 2 = 2.
        result.Skipped = Math.Max(0, rows.Count(listing => string.IsNullOrEmpty(listing.TikTokProductId)))
            + rows.Where(listing => !string.IsNullOrEmpty(listing.TikTokProductId)).Select(listing => (listing.AccountId, listing.TikTokProductId)).Distinct().Count() - uniqueTargets.Count;
        foreach (var group in await GroupByAccountAsync(uniqueTargets))
        {
            try
            {
                foreach (var row in group.Listings)
                {
                    // Processed counts targets, not rows. RefreshProductAsync returns null on
                    // success, and also in the not-found case that marks rows Removed.
                    result.Processed++;
                    var error = await RefreshProductAsync(group.Account, row);
                    if (string.IsNullOrEmpty(error)) result.Succeeded++;
                    else result.Failed++;
                }
            }
            catch (TikTokShopRateLimitException rateLimitException)
            {
                // Targets after the rate-limited one in this account are neither processed nor
                // counted as skipped.
                await LogRateLimitAsync(group.Account, TikTokShopLogType.Listing, rateLimitException, result);
            }
        }
        return result;
    }

    /// <summary>
    /// Applies a manual category to every listing of the product for the account.
    /// An empty categoryId clears the manual override.
    /// </summary>
    public virtual async Task<int> SetCategoryAsync(int accountId, int productId, string categoryId)
    {
        // A whitespace-only ID trims to empty and clears the override, but CategoryId itself keeps
        // its old value.
        categoryId = categoryId?.Trim();
        var rows = await _listingService.GetListingsByProductAsync(productId, accountId);
        foreach (var listing in rows)
        {
            listing.CategoryOverride = !string.IsNullOrEmpty(categoryId);
            if (listing.CategoryOverride)
                listing.CategoryId = CommonHelper.EnsureMaximumLength(categoryId, 20);
            await _listingService.UpdateListingAsync(listing);
        }
        // Returns the number of rows updated, which is 0 when the product has no listings for the
        // account.
        return rows.Count;
    }
}
