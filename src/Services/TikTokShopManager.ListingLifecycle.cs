/*
 * Moves products into the TikTok Shop listing queue and updates queued rows when listing fails or
 * is skipped. EnqueueProductAsync checks a product's eligibility, then saves one parent row plus
 * one row per attribute combination through SaveListingRowAsync. EnqueueAutomaticAsync runs it for
 * a batch of candidate products. For each product that yields no rows, it stores a Skipped
 * placeholder row, which EnqueueProductAsync deletes on the product's next attempt.
 * AddMissingCombinationListingsAsync adds rows for combinations created after queueing.
 * FailListingAsync and SkipListingsAsync update a group of rows together and schedule or stop
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Listing lifecycle: eligibility, queueing, and failure handling.
/// </summary>
public partial class TikTokShopManager
{
    #region Listing lifecycle

    /// <summary>
    /// Returns the saved rows and the error messages. A non-empty list means at least the parent
    /// row was saved, even if some combinations failed.
    /// </summary>
    protected virtual async Task<(IList<TikTokShopListing> Listings, IList<string> Errors)> EnqueueProductAsync(TikTokShopAccount account, Product product, bool requeue)
    {
        var listings = new List<TikTokShopListing>();
        var errors = new List<string>();

        //a published product reclaims its parent slot from the account-level exclusion placeholder
        var skippedPlaceholder = await _listingService.GetListingBySkuAsync(account.Id, $"{TikTokShopDefaults.SkippedSkuPrefix}{product?.Id}");
        if (skippedPlaceholder != null)
        {
            await _listingService.DeleteListingAsync(skippedPlaceholder);
        }

        // The checks run in order and stop at the first reason found: the general ineligibility
        // check, then a picture, then an effective category resolved with the product's existing
        // listing row.
        var reason = await GetIneligibilityReasonAsync(account, product);
        if (string.IsNullOrEmpty(reason) && !await HasPictureAsync(product))
        {
            reason = TikTokShopDefaults.MissingPictureReason;
        }

        if (string.IsNullOrEmpty(reason) && string.IsNullOrEmpty((await _listingService.GetEffectiveCategoryAsync(account, product.Id, await _listingService.GetListingAsync(account.Id, product.Id))).CategoryId))
        {
            reason = TikTokShopDefaults.MissingCategoryReason;
        }

        if (!string.IsNullOrEmpty(reason))
        {
            errors.Add($"Product '{product?.Name}' ({product?.Id}) skipped: {reason}");
            return (listings, errors);
        }

        // The parent SKU depends on the account's configured product catalog; without one, nothing
        // is saved.
        var parentSku = _listingBuilder.GetSku(account, product, null, null);
        if (string.IsNullOrEmpty(parentSku))
        {
            errors.Add($"Product '{product.Name}' ({product.Id}) has no SKU for the selected product catalog '{account.ProductKey}'");
            return (listings, errors);
        }

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

        //bound listing eligibility by the hosting seller center variation limit
        var maximumSkus = TikTokShopListingBuilder.GetMaxSkus(account);
        // Too many combinations rejects the whole product before any row is written. For instance,
        // 120 combinations against a limit of 100 queues nothing.
        if (combinations.Count > maximumSkus)
        {
            errors.Add($"Product '{product.Name}' ({product.Id}) has {combinations.Count} attribute combinations, exceeding the limit of {maximumSkus} SKUs for TikTok Shop {account.Region}");
            return (listings, errors);
        }

        // The parent row uses combination id 0 and is told whether combinations exist. If it
        // cannot be saved, the combinations are not tried.
        var (mainListing, mainError) = await SaveListingRowAsync(account, product.Id, 0, combinations.Any(), parentSku, requeue);
        if (mainListing == null)
        {
            errors.Add($"Product '{product.Name}' ({product.Id}) could not be queued: {mainError}");
            return (listings, errors);
        }

        listings.Add(mainListing);

        //each attribute combination becomes a SKU of the same TikTok product
        foreach (var combination in combinations)
        {
            // Combination SKUs are derived from the parent row's saved Sku. A failed combination
            // is reported but does not stop the others.
            var combinationSku = _listingBuilder.GetSku(account, product, combination, mainListing.Sku);
            var (listing, listingError) = await SaveListingRowAsync(account, product.Id, combination.Id, false, combinationSku, requeue);
            if (listing == null)
            {
                errors.Add($"Product '{product.Name}' ({product.Id}) could not be queued: {listingError}");
                continue;
            }

            listings.Add(listing);
        }

        return (listings, errors);
    }

    protected virtual async Task AddMissingCombinationListingsAsync(TikTokShopAccount account, Product product, TikTokShopListing parent)
    {
        //rebuilt attribute combinations add new rows on sync
        var existing = (await _listingService.GetListingsByProductAsync(product.Id, account.Id)).Select(listing => listing.CombinationId).ToHashSet();
        var errors = new List<string>();
        var added = 0;

        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
        {
            if (existing.Contains(combination.Id))
            {
                continue;
            }

            var sku = _listingBuilder.GetSku(account, product, combination, parent.Sku);

            var (listing, listingError) = await SaveListingRowAsync(account, product.Id, combination.Id, false, sku, false);
            if (listing == null)
            {
                errors.Add(listingError);
                continue;
            }

            added++;
        }

        // A log entry is written only when something was added or skipped. Any skipped entry
        // raises it to Warning, and the error texts become the details.
        if ((added > 0) || errors.Any())
        {
            await _logService.LogAsync(account, TikTokShopLogType.Listing, errors.Any() ? TikTokShopLogLevel.Warning : TikTokShopLogLevel.Information, $"Added TikTok Shop SKUs for new variations on product {product.Name} - {added} new{(errors.Any() ? $", {errors.Count} skipped" : string.Empty)}", errors.Any() ? string.Join(Environment.NewLine, errors) : null, productId: product.Id, sku: parent.Sku);
        }
    }

    protected virtual async Task EnqueueAutomaticAsync(TikTokShopAccount account)
    {
        // At most AutoEnqueuePerRun product ids are taken per run. With none, the method returns
        // without logging.
        var productIds = await _listingService.GetProductIdsToListAsync(account, TikTokShopDefaults.AutoEnqueuePerRun);
        if (!productIds.Any())
        {
            return;
        }

        var queued = 0;
        var errors = new List<string>();
        var products = await _productService.GetProductsByIdsAsync(productIds.ToArray());
        foreach (var product in products)
        {
            var (listings, productErrors) = await EnqueueProductAsync(account, product, false);
            errors.AddRange(productErrors);

            // A product counts as queued once its parent row was saved, even if some combination
            // errors were collected.
            if (listings.Any())
            {
                queued++;

                continue;
            }

            //exclude invalid products from automatic retries after the first ineligibility
            var now = DateTime.UtcNow;
            // The placeholder stores the first error text, capped at 4000 characters, under a SKU
            // built from SkippedSkuPrefix and the product id.
            await _listingService.InsertListingAsync(new TikTokShopListing
            {
                AccountId = account.Id,
                ProductId = product.Id,
                Sku = $"{TikTokShopDefaults.SkippedSkuPrefix}{product.Id}",
                Status = TikTokShopListingStatus.Skipped,
                LastError = CommonHelper.EnsureMaximumLength(productErrors.FirstOrDefault(), 4000),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }

        await _logService.LogAsync(account, TikTokShopLogType.Listing, errors.Any() ? TikTokShopLogLevel.Warning : TikTokShopLogLevel.Information, $"Queued {queued} TikTok Shop products for listing{(errors.Any() ? $" with {errors.Count} skipped" : string.Empty)}", errors.Any() ? string.Join(Environment.NewLine, errors) : null);
    }

    protected virtual async Task FailListingAsync(TikTokShopAccount account, IList<TikTokShopListing> rows, string error, string issues = null, string details = null, bool isPermanent = false)
    {
        var settings = await LoadSettingsAsync();
        // A configured limit below 1 is treated as 1, so the first non-permanent failure then
        // abandons the listing.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);

        // The first row is the group's main row and must exist, since First throws on an empty
        // list. Its attempt count is incremented once and copied to every row, so the group shares
        // one counter.
        var main = rows.First();
        main.Attempts++;
        var attempts = main.Attempts;

        //permanent failures stay in Error without a retry; others are retried until the attempt limit is reached
        var nextAttempt = (DateTime?)null;
        // Example with MaxAttempts 3: a main row at 1 attempt moves to 2, stays Error and gets
        // NextAttemptOnUtc from GetRetryDelay(2). At 2 it moves to 3 and becomes Abandoned with no
        // next attempt. Permanent failures stay Error with no next attempt regardless of the
        // count.
        var status = isPermanent
            ? TikTokShopListingStatus.Error
            : attempts >= maxAttempts
                ? TikTokShopListingStatus.Abandoned
                : TikTokShopListingStatus.Error;

        if (!isPermanent && (status == TikTokShopListingStatus.Error))
        {
            nextAttempt = DateTime.UtcNow.Add(GetRetryDelay(attempts));
        }

        foreach (var listing in rows)
        {
            listing.Attempts = attempts;
            listing.Status = status;
            listing.NextAttemptOnUtc = nextAttempt;
            listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            listing.LastIssues = issues;

            await _listingService.UpdateListingAsync(listing);
        }

        // For permanent failures the log shows "manual" in place of the attempt limit.
        await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error, $"Listing failed for SKU {main.Sku} (attempt {attempts}/{(isPermanent ? "manual" : maxAttempts.ToString())}): {error}", details, productId: main.ProductId, sku: main.Sku);
    }

    protected virtual async Task SkipListingsAsync(TikTokShopAccount account, IList<TikTokShopListing> rows, string reason)
    {
        foreach (var listing in rows)
        {
            listing.Status = TikTokShopListingStatus.Skipped;
            listing.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            // Clearing NextAttemptOnUtc leaves no scheduled retry for skipped rows.
            listing.NextAttemptOnUtc = null;

            await _listingService.UpdateListingAsync(listing);
        }

        // One warning is logged per group, using the first row. An empty list updates and logs
        // nothing.
        var listingRow = rows.FirstOrDefault();
        if (listingRow != null)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Warning, $"Listing skipped for SKU {listingRow.Sku}: {reason}", productId: listingRow.ProductId, sku: listingRow.Sku);
        }
    }

    #endregion
}
