/*
 * Covers price and quantity upload runs, the mapping from an order's shipping method to a TikTok
 * shipping provider, and the retry bookkeeping for failed order tracking. The scheduled and manual
 * sync entry points share _priceQuantitySyncSemaphore as a busy gate. The scheduled run gives up
 * at once unless asked to wait; the manual run waits up to ManualRunWait. Both hand per-account
 * listings to SyncAccountPriceQuantityAsync, which groups them by TikTok product and passes the
 * loaded products and combinations on to SyncProductPriceQuantityAsync. ResolveProviderAsync,
 * FailTrackingAsync and GetShipmentError serve the order tracking flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    /// <summary>
    /// Orchestrates TikTok Shop catalog upload, order download and updates.
    /// </summary>
    public partial class TikTokShopManager
    {
        #region Methods

        /// <summary>
        /// Marks every listing linked to a TikTok product id as removed after TikTok reported the product missing.
        /// </summary>
        protected virtual async Task MarkProductNotFoundAsync<T>(TikTokShopAccount account, string tikTokProductId, TikTokShopResponse<T> response)
        {
            // Every listing with this TikTok product id is set to Removed, and its TikTok ids,
            // TikTok status and DataHash are cleared.
            var rows = await _listingService.GetListingsByTikTokProductIdAsync(account.Id, tikTokProductId);
            foreach (var row in rows)
            {
                row.Status = TikTokShopListingStatus.Removed;
                row.LastError = "The product no longer exists on TikTok Shop.";
                row.TikTokProductId = null;
                row.TikTokSkuId = null;
                row.TikTokStatus = null;
                row.DataHash = null;

                await _listingService.UpdateListingAsync(row);
            }

            // The log uses the first row's SKU and product id. It falls back to the TikTok product
            // id and product 0 when no listing matched.
            var firstRow = rows.FirstOrDefault();
            await _logService.LogAsync(
                account,
                TikTokShopLogType.PriceQuantity,
                TikTokShopLogLevel.Warning,
                "TikTok Shop no recriou o produto filho com SKU " + (firstRow?.Sku ?? tikTokProductId),
                response.FormatDetails(),
                productId: firstRow?.ProductId ?? 0,
                sku: firstRow?.Sku ?? tikTokProductId);
        }

        /// <summary>
        /// Uploads prices and quantities for imported listings.
        /// </summary>
        public virtual async Task<TikTokShopRunResult> SyncPriceQuantityAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new TikTokShopRunResult();
            // With waitForRun false the wait is zero, so a concurrent run makes this return IsBusy
            // immediately instead of queuing.
            if (!await _priceQuantitySyncSemaphore.WaitAsync(waitForRun ? TikTokShopDefaults.ManualRunWait : TimeSpan.Zero))
            {
                result.IsBusy = true;
                return result;
            }

            // Every path after a successful wait, including the early license return, passes
            // through the finally block that releases the semaphore.
            try
            {
                var licenseError = await CheckLicenseAsync();
                if (!string.IsNullOrEmpty(licenseError))
                {
                    result.Errors.Add(licenseError);
                    return result;
                }

                var settings = await LoadSettingsAsync();
                // The predicate keeps only accounts that upload prices or quantities.
                var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadQuantities);

                foreach (var account in accounts)
                {
                    // Exceptions are caught per account, so one failing account does not stop the
                    // others. Rate limits go to LogRateLimitAsync; any other exception is added to
                    // the result and logged with its stack trace.
                    try
                    {
                        var authError = await CheckAuthorizationAsync(account, TikTokShopLogType.PriceQuantity);
                        if (!string.IsNullOrEmpty(authError))
                        {
                            result.Errors.Add(authError);
                            continue;
                        }

                        // A null list makes the account sync load all listed SKUs. The per-run
                        // limit is at least 1, even when the setting is zero or negative.
                        await SyncAccountPriceQuantityAsync(account, null, Math.Max(1, settings.PriceQuantityPerRun), false, result);
                    }
                    catch (TikTokShopRateLimitException exception)
                    {
                        await LogRateLimitAsync(account, TikTokShopLogType.PriceQuantity, exception, result);
                    }
                    catch (Exception exception)
                    {
                        result.Errors.Add(account.Name + ": " + exception.Message);
                        await _logService.LogAsync(account, TikTokShopLogType.PriceQuantity, TikTokShopLogLevel.Error, "Nao foi possivel sincronizar preco e estoque da conta " + account.Name + ": " + exception.Message, exception.ToString());
                    }
                }
            }
            finally
            {
                _priceQuantitySyncSemaphore.Release();
            }

            return result;
        }

        /// <summary>
        /// Uploads prices and quantities for selected listing rows.
        /// </summary>
        public virtual async Task<TikTokShopRunResult> SyncPriceQuantityNowAsync(IList<int> listingIds)
        {
            // Unlike the scheduled run, the license is checked before the semaphore is taken.
            var result = new TikTokShopRunResult();
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var listings = new List<TikTokShopListing>();
            var selected = await _listingService.GetListingsByIdsAsync(listingIds);
            foreach (var item in selected)
            {
                // Selecting a parent listing with a TikTok product id expands to every row of that
                // product. Any other selection stands for itself.
                var rows = item.IsParent && !string.IsNullOrEmpty(item.TikTokProductId)
                    ? await _listingService.GetListingsByTikTokProductIdAsync(item.AccountId, item.TikTokProductId)
                    : new List<TikTokShopListing> { item };

                // Only child rows with both TikTok ids that IsListed accepts are kept. Each row is
                // kept once, even if it was selected directly and also through its parent.
                foreach (var row in rows.Where(row => !row.IsParent && !string.IsNullOrEmpty(row.TikTokSkuId) &&
                    !string.IsNullOrEmpty(row.TikTokProductId) && IsListed(row)))
                {
                    if (listings.All(x => x.Id != row.Id))
                        listings.Add(row);
                }
            }

            // The selection is capped at PriceQuantityPageSize rows, and rows beyond the cap are
            // not sent in this call.
            listings = listings.Take(TikTokShopDefaults.PriceQuantityPageSize).ToList();

            if (!listings.Any())
            {
                // Skipped is set to the number of requested ids, not the number of rows.
                result.Skipped = listingIds.Count;
                return result;
            }

            if (!await _priceQuantitySyncSemaphore.WaitAsync(TikTokShopDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                var groups = await GroupByAccountAsync(listings);

                foreach (var (account, groupListings) in groups)
                {
                    // Accounts with neither upload enabled are reported in Errors instead of being
                    // synced.
                    if (!account.UploadPrices && !account.UploadQuantities)
                    {
                        result.Errors.Add(account.Name + ": a conta esta sem preco ou estoque no modulo");
                        continue;
                    }

                    try
                    {
                        // Here force is true and the limit equals the group's row count.
                        await SyncAccountPriceQuantityAsync(account, groupListings, groupListings.Count, true, result);
                    }
                    catch (TikTokShopRateLimitException exception)
                    {
                        await LogRateLimitAsync(account, TikTokShopLogType.PriceQuantity, exception, result);
                    }
                }
            }
            finally
            {
                _priceQuantitySyncSemaphore.Release();
            }

            return result;
        }

        /// <summary>
        /// Sends the changed prices and quantities of an account's listed SKUs, product by product,
        /// until the number of products sent reaches the limit.
        /// </summary>
        protected virtual async Task SyncAccountPriceQuantityAsync(TikTokShopAccount account, IList<TikTokShopListing> listings, int limit, bool force, TikTokShopRunResult result)
        {
            var region = TikTokShopAccountService.GetRegion(account);
            if (region == null)
            {
                result.Errors.Add($"{account.Name}: Unsupported TikTok Shop region.");
                return;
            }

            // A null list loads every listed SKU of the account.
            listings ??= await _listingService.GetListedSkusAsync(account.Id);

            var warnings = new List<string>();
            // Index 0 counts prices sent and index 1 counts quantities sent, summed across
            // products for the summary log.
            var counters = new int[2];
            // The limit is measured against the growth of result.Processed, which is shared across
            // accounts, so the starting value is captured here. Example: Processed is 40 on entry
            // and the limit is 25. The loop breaks before the next group once Processed reaches
            // 65, so a single group can overshoot the limit.
            var sent = result.Processed;
            foreach (var group in listings.GroupBy(row => row.TikTokProductId))
            {
                if (result.Processed - sent >= limit)
                    break;

                var rows = group.ToList();
                // Products and combinations are loaded per group. Rows with CombinationId 0 need
                // no combination, and combinations that are not found are simply absent from the
                // dictionary.
                var products = (await _productService.GetProductsByIdsAsync(rows.Select(row => row.ProductId).Distinct().ToArray())).ToDictionary(product => product.Id);
                var combinations = new Dictionary<int, ProductAttributeCombination>();
                foreach (var row in rows.Where(row => row.CombinationId > 0))
                {
                    if (await _productAttributeService.GetProductAttributeCombinationByIdAsync(row.CombinationId) is { } combination)
                        combinations[combination.Id] = combination;
                }

                await SyncProductPriceQuantityAsync(account, region, group.Key, rows, products, combinations, account.UploadPrices, force, warnings, counters, result);
            }

            // The summary is logged only when something was sent or a warning was raised, and at
            // Warning level if any warning exists.
            if (counters[0] > 0 || counters[1] > 0 || warnings.Any())
                await _logService.LogAsync(account, TikTokShopLogType.PriceQuantity, warnings.Any() ? TikTokShopLogLevel.Warning : TikTokShopLogLevel.Information,
                    $"TikTok Shop prices sent: {counters[0]}, quantities sent: {counters[1]}.", warnings.Any() ? string.Join(Environment.NewLine, warnings) : null);
        }

        #endregion

        #region Provider mapping

        /// <summary>
        /// Gets the nop shipping provider name applicable to an order based on the account mapping.
        /// </summary>
        public static string GetWantedProviderName(TikTokShopAccount account, Order order)
        {
            // CarrierMapping holds one Method=Provider rule per line. Empty lines are dropped and
            // entries are trimmed.
            var mappingLines = (account.CarrierMapping ?? string.Empty)
                .Split(TikTokShopDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var matchedProvider = mappingLines
                .Select(line =>
                {
                    // Lines without '=' or starting with it are ignored. The first rule whose
                    // method appears, case-insensitively, in the rate computation system name or
                    // the shipping method wins. Example: ShippingMethod "Ground Shipping" with the
                    // rule "ground = Standard" yields "Standard".
                    var separatorIndex = line.IndexOf('=');
                    return separatorIndex <= 0 ? (Method: null, Provider: null) : (Method: line[..separatorIndex].Trim(), Provider: line[(separatorIndex + 1)..].Trim());
                })
                .Where(line => !string.IsNullOrEmpty(line.Method) && !string.IsNullOrEmpty(line.Provider) &&
                    ((order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Method, StringComparison.InvariantCultureIgnoreCase) ||
                    (order.ShippingMethod ?? string.Empty).Contains(line.Method, StringComparison.InvariantCultureIgnoreCase)))
                .Select(line => line.Provider)
                .FirstOrDefault();

            // When no rule matches, the trimmed default provider is used, and then the empty
            // string, which ResolveProviderAsync treats as not configured.
            return matchedProvider ?? account.DefaultShippingProvider?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Resolves the TikTok shipping provider for an order and returns the reason when it cannot be resolved.
        /// </summary>
        protected virtual async Task<(ShippingProvider Provider, string Error)> ResolveProviderAsync(TikTokShopAccount account, TikTokShopOrder record, Order order)
        {
            var wanted = GetWantedProviderName(account, order);
            if (string.IsNullOrEmpty(wanted))
            {
                return (null, "Nenhuma operadora padrao configurada para esta conta");
            }

            // Providers are fetched for the record's delivery option.
            var (providers, error) = await GetShippingProvidersAsync(account, record.DeliveryOptionId);
            if (!string.IsNullOrEmpty(error))
            {
                return (null, "Nao foi possivel obter as operadoras TikTok Shop: " + error);
            }

            // An exact case-insensitive name match beats a partial one. Among partial matches the
            // first listed wins. Example: with "Express Plus" listed before "Express", wanted
            // "Express" still picks "Express".
            var provider =
                providers.FirstOrDefault(item => string.Equals(item.Name?.Trim(), wanted, StringComparison.InvariantCultureIgnoreCase)) ??
                providers.FirstOrDefault(item => item.Name?.Contains(wanted, StringComparison.InvariantCultureIgnoreCase) ?? false);
            if (provider == null)
            {
                // The error lists the available non-empty provider names to help correct the
                // mapping.
                return (null, "Nenhuma operadora do TikTok Shop corresponde a operadora configurada \"" + wanted + "\"; operadoras disponiveis: " +
                    string.Join(", ", providers.Select(item => item.Name).Where(name => !string.IsNullOrEmpty(name))));
            }

            return (provider, null);
        }

        #endregion

        #region Tracking retry

        /// <summary>
        /// Records a tracking error and schedules a retry, or abandons tracking after the maximum number of attempts.
        /// </summary>
        protected virtual async Task FailTrackingAsync(TikTokShopOrder record, string error, bool permanent = false)
        {
            var settings = await LoadSettingsAsync();
            // Every failure counts as an attempt, whether permanent or not.
            record.TrackingAttempts++;
            // LastError is cut to 4000 characters.
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            record.UpdatedOnUtc = DateTime.UtcNow;
            // Permanent failures never become Abandoned; they stay Failed with no next attempt.
            // Other failures are abandoned once the attempts reach MaxAttempts (at least 1): with
            // MaxAttempts 3, the third failure abandons. Before that, GetRetryDelay sets the next
            // attempt time.
            if (!permanent && record.TrackingAttempts >= Math.Max(1, settings.MaxAttempts))
            {
                record.TrackingStatus = TikTokShopTrackingStatus.Abandoned;
                record.NextTrackingAttemptOnUtc = null;
                await AddOrderNoteAsync(record.OrderId,
                    $"Falha ao enviar rastreamento ao TikTok Shop apos {record.TrackingAttempts} tentativas. Ultimo erro: " + error + " Cancele ou envie manualmente.");
            }
            else
            {
                record.TrackingStatus = TikTokShopTrackingStatus.Failed;
                record.NextTrackingAttemptOnUtc = !permanent ? DateTime.UtcNow.Add(GetRetryDelay(record.TrackingAttempts)) : null;
            }

            await _tikTokOrderService.UpdateAsync(record);
        }

        /// <summary>
        /// Classifies a shipment error, indicating whether the order is already shipped and whether the tracking is wrong.
        /// </summary>
        protected static (string Error, bool AlreadyShipped, bool TrackingError) GetShipmentError<T>(TikTokShopResponse<T> response)
        {
            // Already-shipped codes are checked first, so a code that is also in another list
            // counts as already shipped.
            if (TikTokShopDefaults.AlreadyShippedErrorCodes.Contains(response.Code))
            {
                return (response.Error, true, false);
            }

            if (response.Code == TikTokShopDefaults.AfterSaleRequestErrorCode)
            {
                return (response.Error + " O pedido esta aguardando aceite ou resposta de cancelamento no TikTok Shop.", false, false);
            }

            // Only tracking mismatches set the third flag, which the tracking flow stores as its
            // permanent flag.
            if (TikTokShopDefaults.TrackingMismatchErrorCodes.Contains(response.Code))
            {
                return (response.Error + " Verifique se o rastreamento ou a transportadora estao corretos.", false, true);
            }

            return (response.Error, false, false);
        }

        #endregion
    }
}
