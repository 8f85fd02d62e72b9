/*
 * Deactivates the given listings on TikTok Shop, marks them removed locally and counts the
 * outcomes in a run result. After a license check, listings already removed are dropped and the
 * rest are grouped by account. Each account runs in its own try block, so a rate-limit exception
 * is logged for that account and the next account still runs.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    public async Task<TikTokShopRunResult> DeactivateTikTokListingsAsync(IList<int> listingIds)
    {
        var result = new TikTokShopRunResult();
        var licenseMessage = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseMessage))
        {
            result.Errors.Add(licenseMessage);
            return result;
        }

        var candidates = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => listing.Status != TikTokShopListingStatus.Removed)
            .ToList();
        var groups = await GroupByAccountAsync(candidates);
        foreach (var (account, listings) in groups)
        {
            try
            {
                // Listings never published (no TikTok product id) need no API call. They are
                // marked removed with their current TikTok status and counted as processed and
                // succeeded.
                foreach (var listing in listings.Where(listing => string.IsNullOrEmpty(listing.TikTokProductId)))
                {
                    result.Processed++;
                    result.Succeeded++;
                    await MarkRemovedAsync([listing], listing.TikTokStatus);
                }

                // Distinct product ids are capped at MaxRowsPerAdminRequest, and the surplus is
                // added to Skipped and left untouched. For example, with a cap of 100 and 130
                // distinct ids, 30 are skipped.
                var productIds = listings
                    .Where(listing => !string.IsNullOrEmpty(listing.TikTokProductId))
                    .Select(listing => listing.TikTokProductId)
                    .Distinct()
                    .Take(TikTokShopDefaults.MaxRowsPerAdminRequest)
                    .ToList();
                result.Skipped += listings.Where(listing => !string.IsNullOrEmpty(listing.TikTokProductId)).Select(listing => listing.TikTokProductId).Distinct().Count() - productIds.Count;

                // Ids are sent in chunks of MaxBatchIds, and the results are then read per product
                // id.
                foreach (var batch in productIds.Chunk(TikTokShopDefaults.MaxBatchIds))
                {
                    var response = await _httpClient.DeactivateProductsAsync(account, batch.ToList());
                    ThrowIfRateLimited(response);
                    foreach (var productId in batch)
                    {
                        result.Processed++;
                        var existingListings = await _listingService.GetListingsByTikTokProductIdAsync(account.Id, productId);
                        var listing = existingListings.FirstOrDefault();
                        // A per-product error is matched on its detail's ProductId. A
                        // not-available or not-found code counts as success because the product is
                        // already inactive; it is recorded as ALREADY_INACTIVE rather than
                        // SELLER_DEACTIVATED.
                        var error = response.Data?.Errors?.FirstOrDefault(item => item.Detail?.ProductId == productId);
                        if (response.IsSuccess && (error == null || error.Code == TikTokShopDefaults.ProductStatusNotAvailableErrorCode || TikTokShopDefaults.ProductNotFoundErrorCodes.Contains(error.Code)))
                        {
                            await MarkRemovedAsync(existingListings, error == null ? "SELLER_DEACTIVATED" : "ALREADY_INACTIVE");
                            result.Succeeded++;
                            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Information, $"Listing {listing?.Sku ?? productId} (TikTok product {productId}) {(error == null ? "was deactivated" : "was already unavailable")} on TikTok and is marked as removed.", response.FormatDetails(), 0, listing?.ProductId ?? 0, listing?.Sku ?? productId);
                        }
                        else
                        {
                            // When the whole call failed, every id in the chunk counts as failed
                            // with the response error; otherwise the product's own error text is
                            // used. Each local listing for that product gets the message in
                            // LastError, capped at 4000 characters.
                            var message = response.IsSuccess ? error.ToString() : response.Error;
                            result.Failed++;
                            foreach (var item in existingListings)
                            {
                                item.LastError = Nop.Core.CommonHelper.EnsureMaximumLength($"Deactivation failed: {message}", 4000);
                                await _listingService.UpdateListingAsync(item);
                            }

                            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error, $"Listing {listing?.Sku ?? productId} was not deactivated: {message}", response.FormatDetails(), 0, listing?.ProductId ?? 0, listing?.Sku ?? productId);
                        }
                    }
                }
            }
            catch (TikTokShopRateLimitException ex)
            {
                await LogRateLimitAsync(account, TikTokShopLogType.Listing, ex, result);
            }
        }

        return result;
    }
}
