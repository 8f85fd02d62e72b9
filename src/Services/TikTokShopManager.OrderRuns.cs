/*
 * Holds the public order-run entry points and the price and quantity push for one TikTok product.
 * ImportOrdersAsync runs one order job at a time through _orderImportSemaphore. It checks the
 * license once, then for each active account it warns about token expiry, checks authorization,
 * imports and reconciles orders when enabled, and sends cancellations. Errors are kept per
 * account, so one account does not stop the others. RetryImportAsync queues records again,
 * DeletePersonalDataAsync removes buyer addresses after the retention period, and
 * SyncProductPriceQuantityAsync sends changed prices and quantities in at most one call of each
 * kind.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents TikTok Shop services
/// </summary>
public partial class TikTokShopManager
{
    #region Methods

    /// <summary>
    /// Import TikTok Shop orders
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="waitForRun">Whether to wait for the run</param>
    /// <returns>Result</returns>
    public virtual async Task<TikTokShopRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new TikTokShopRunResult();
        // A zero timeout makes scheduled runs return IsBusy at once while another run holds the
        // semaphore. Manual runs wait up to ManualRunWait.
        if (!await _orderImportSemaphore.WaitAsync(waitForRun ? TikTokShopDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }
        // The try starts only after the semaphore is acquired, so Release is called only by the
        // run that holds it.
        try
        {
            // A license error stops processing for every account in this run.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                result.Errors.Add(licenseError);
            else
            {
                var accounts = await GetActiveAccountsAsync(accountId, null);
                foreach (var account in accounts)
                {
                    try
                    {
                        // The expiry warning runs before the authorization check, so it is logged
                        // even for accounts that fail authorization.
                        await WarnRefreshTokenExpiryAsync(account);
                        var authError = await CheckAuthorizationAsync(account, TikTokShopLogType.OrderImport);
                        if (!string.IsNullOrEmpty(authError))
                        {
                            result.Errors.Add(authError);
                            continue;
                        }

                        if (account.ImportOrders)
                        {
                            await ImportAccountOrdersAsync(account, result);
                            await ReconcileOrdersAsync(account);
                        }
                        // Cancellations are sent even when order import is turned off for the
                        // account.
                        await SendCancellationsAsync(account);
                    }
                    catch (TikTokShopRateLimitException exception)
                    {
                        // A rate limit ends work for this account only. The loop goes on with the
                        // next account.
                        await LogRateLimitAsync(account, TikTokShopLogType.OrderImport, exception, result);
                    }
                    catch (Exception exception)
                    {
                        result.Errors.Add($"{account.Name}: {exception.Message}");
                        await _logService.LogAsync(account, TikTokShopLogType.OrderImport,
                            TikTokShopLogLevel.Error, $"Order import failed for {account.Name}: {exception.Message}",
                            exception.ToString());
                    }
                }
            }
        }
        finally
        {
            _orderImportSemaphore.Release();
        }
        return result;
    }

    /// <summary>
    /// Retry importing selected TikTok Shop orders
    /// </summary>
    /// <param name="recordIds">Record identifiers</param>
    /// <returns>Number of records queued</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        // Returns the number of records deleted. Records with a linked order or an Imported status
        // are left alone.
        var queued = 0;
        var records = await _tikTokOrderService.GetByIdsAsync(recordIds);
        foreach (var record in records)
        {
            if (record.OrderId > 0 || record.ImportStatus == TikTokShopOrderImportStatus.Imported)
                continue;

            var account = await _accountService.GetAccountByIdAsync(record.AccountId);
            var updateTime = record.UpdateTimeUtc ?? record.CreateTimeUtc;
            // The watermark is moved back only when the order's update time falls before the next
            // search window. It is set so that the next window starts one minute before the update
            // time. For example, with an update at 08:00 and a 10-minute overlap, the watermark
            // becomes 08:09 and the search starts at 07:59.
            if (account?.LastOrdersSyncUtc != null && updateTime != null
                && updateTime.Value < account.LastOrdersSyncUtc.Value - TikTokShopDefaults.OrdersOverlap)
            {
                account.LastOrdersSyncUtc = updateTime.Value.Add(TikTokShopDefaults.OrdersOverlap).AddMinutes(-1);
                await _accountService.UpdateAccountAsync(account);
            }

            // Without its record, the next import treats the order as new and runs the full import
            // checks again. This also happens when the account is not found.
            await _tikTokOrderService.DeleteAsync(record);
            queued++;
        }

        return queued;
    }

    /// <summary>
    /// Delete TikTok Shop buyer personal data after the retention window
    /// </summary>
    /// <returns>Task</returns>
    public virtual async Task DeletePersonalDataAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less turns the cleanup off.
        if (settings.PiiRetentionDays <= 0)
            return;

        // Each call handles at most PiiCleanupBatchSize records whose cutoff is the given number
        // of days before now.
        var records = await _tikTokOrderService.GetOrdersForPiiCleanupAsync(
            DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), TikTokShopDefaults.PiiCleanupBatchSize);
        if (!records.Any())
            return;
        foreach (var record in records)
        {
            var nopOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (nopOrder != null)
            {
                // Both the billing and the shipping address of the linked store order are passed
                // for deletion.
                await DeleteAddressAsync(nopOrder.BillingAddressId);
                await DeleteAddressAsync(nopOrder.ShippingAddressId);
            }
            // The record is stamped even when no store order was found.
            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _tikTokOrderService.UpdateAsync(record);
        }

        await _logService.LogAsync(null, TikTokShopLogType.General, TikTokShopLogLevel.Information,
            $"TikTok Shop PII cleanup: removed buyer data from {records.Count} orders older than {settings.PiiRetentionDays} days.");
    }
    #endregion

    #region Pricing and inventory

    /// <summary>
    /// Synchronize price and quantity for the catalog listings of a product
    /// </summary>
    protected virtual async Task SyncProductPriceQuantityAsync(TikTokShopAccount account, TikTokShopRegionInfo region,
        string tikTokProductId, IList<TikTokShopListing> rows, Dictionary<int, Product> products,
        Dictionary<int, ProductAttributeCombination> combinations, bool sendPrices, bool force,
        IList<string> warnings, int[] counters, TikTokShopRunResult result)
    {
        // The rows are the listings of one TikTok product. All price changes go in one request and
        // all quantity changes in another.
        var priceUpdates = new List<(TikTokShopListing Listing, decimal Price)>();
        var quantityUpdates = new List<(TikTokShopListing Listing, int Quantity)>();
        foreach (var row in rows)
        {
            // A missing product or combination leaves the value null rather than skipping the row.
            products.TryGetValue(row.ProductId, out var product);
            combinations.TryGetValue(row.CombinationId, out var combination);
            var status = row.TikTokStatus?.Trim().ToUpperInvariant();
            // Prices are sent only for ACTIVE listings with a known product. An unchanged
            // LastPrice is skipped unless force is set.
            if (sendPrices && product != null && status == TikTokShopDefaults.ProductStatusActive)
            {
                var (price, priceError) = await _listingBuilder.GetPriceAsync(account, region, product, combination);
                if (!string.IsNullOrEmpty(priceError))
                    warnings.Add($"{row.Sku}: {priceError}");
                else if (price.HasValue && (force || row.LastPrice != price))
                    priceUpdates.Add((row, price.Value));
            }

            if (!account.UploadQuantities)
                continue;

            // A row with an empty status still gets its quantity synced. A row with any other
            // status must be in _inventorySyncStatuses.
            if (!string.IsNullOrEmpty(status) && !_inventorySyncStatuses.Contains(status))
                continue;

            var quantity = await _listingBuilder.GetQuantityAsync(account, product, combination, row.CombinationId > 0);
            // A LastQuantity of null always differs from the computed quantity, so such rows are
            // always sent.
            if (force || row.LastQuantity != quantity)
                quantityUpdates.Add((row, quantity));
        }

        // When nothing changed, the product is not counted in the run result.
        if (!priceUpdates.Any() && !quantityUpdates.Any())
            return;

        result.Processed++;
        var failed = false;
        // The first row supplies the SKU and product ID for warnings and logs.
        var main = rows.First();
        if (priceUpdates.Any())
        {
            var response = await _httpClient.UpdatePricesAsync(account, tikTokProductId, new UpdatePriceRequest
            {
                Skus = priceUpdates.Select(update => new SkuPriceUpdate
                {
                    Id = update.Listing.TikTokSkuId,
                    Price = new SkuPrice
                    {
                        Amount = TikTokShopListingBuilder.FormatPrice(update.Price, region.PriceDecimals),
                        Currency = region.CurrencyCode
                    }
                }).ToList()
            });
            ThrowIfRateLimited(response);

            if (response.IsSuccess)
            {
                foreach (var update in priceUpdates)
                {
                    update.Listing.LastPrice = update.Price;
                    await _listingService.UpdateListingAsync(update.Listing);
                }

                // counters[0] counts price updates and counters[1] counts inventory updates.
                counters[0] += priceUpdates.Count;
            }
            else if (TikTokShopDefaults.ProductNotFoundErrorCodes.Contains(response.Code))
            {
                // The inventory step is skipped because the product is marked as not found.
                await MarkProductNotFoundAsync(account, tikTokProductId, response);
                result.Failed++;
                return;
            }
            else if (TikTokShopDefaults.PriceLockedErrorCodes.Contains(response.Code))
            {
                foreach (var update in priceUpdates)
                {
                    // The locked price is still saved as LastPrice so that the same request is not
                    // repeated on every run. The product still counts as succeeded.
                    update.Listing.LastPrice = update.Price;
                    await _listingService.UpdateListingAsync(update.Listing);
                }

                warnings.Add($"{main.Sku}: Price skipped - {response.Error}. Enable \"Manage price via TikTok API\" on the product.");
            }
            else
            {
                failed = true;
                foreach (var update in priceUpdates)
                {
                    // The "Price:" prefix lets a later successful run clear this error. LastPrice
                    // stays the same so that the price is sent again.
                    update.Listing.LastError = CommonHelper.EnsureMaximumLength($"Price: {response.Error}", 4000);
                    await _listingService.UpdateListingAsync(update.Listing);
                }

                await _logService.LogAsync(account, TikTokShopLogType.PriceQuantity, TikTokShopLogLevel.Error,
                    $"Price update failed for {main.Sku}: {response.Error}", response.FormatDetails(),
                    productId: main.ProductId, sku: main.Sku);
            }
        }

        if (quantityUpdates.Any())
        {
            // All quantities are sent for the single warehouse set on the account.
            var response = await _httpClient.UpdateInventoryAsync(account, tikTokProductId, new UpdateInventoryRequest
            {
                Skus = quantityUpdates.Select(update => new SkuInventoryUpdate
                {
                    Id = update.Listing.TikTokSkuId,
                    Inventory =
                    [
                        new SkuInventory { WarehouseId = account.WarehouseId, Quantity = update.Quantity }
                    ]
                }).ToList()
            });
            ThrowIfRateLimited(response);

            if (!response.IsSuccess && TikTokShopDefaults.ProductNotFoundErrorCodes.Contains(response.Code))
            {
                await MarkProductNotFoundAsync(account, tikTokProductId, response);
                result.Failed++;
                return;
            }

            var itemErrors = response.Data?.Errors ?? [];
            foreach (var (row, quantity) in quantityUpdates)
            {
                // If the whole request fails, every row fails with response.Error. If it succeeds,
                // a row fails only when an item error names its SKU ID.
                var itemError = response.IsSuccess
                    ? itemErrors.FirstOrDefault(error => error.Detail?.SkuId == row.TikTokSkuId)
                    : null;
                if (response.IsSuccess && itemError == null)
                {
                    row.LastQuantity = quantity;
                    counters[1]++;
                }
                else
                {
                    failed = true;
                    // Clearing LastQuantity makes the next run send this row again.
                    row.LastQuantity = null;
                    row.LastError = CommonHelper.EnsureMaximumLength($"Inventory: {(itemError == null ? response.Error : itemError.ToString())}", 4000);
                }

                await _listingService.UpdateListingAsync(row);
            }

            if (!response.IsSuccess || itemErrors.Any())
                await _logService.LogAsync(account, TikTokShopLogType.PriceQuantity, TikTokShopLogLevel.Error,
                    $"Inventory update failed for {main.Sku}: {(response.IsSuccess ? string.Join("; ", itemErrors) : response.Error)}",
                    response.FormatDetails(), productId: main.ProductId, sku: main.Sku);
        }

        // On success, earlier "Price:" and "Inventory:" errors are cleared on every row of the
        // product, not only on the rows sent in this call.
        if (failed)
            result.Failed++;
        else
        {
            result.Succeeded++;
            foreach (var row in rows.Where(row => row.LastError?.StartsWith("Price:", StringComparison.InvariantCulture) == true
                || row.LastError?.StartsWith("Inventory:", StringComparison.InvariantCulture) == true))
            {
                row.LastError = null;
                await _listingService.UpdateListingAsync(row);
            }
        }
    }
    #endregion
}
