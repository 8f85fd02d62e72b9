/*
 * Records the outcome of a product create or edit call on the local listing rows, searches the
 * account's brands, and switches the account's active shop. SaveSubmissionAsync writes the product
 * ID, SKU IDs, category, sent prices and quantities, and any warnings onto each affected row, then
 * marks the row submitted and clears its retry state. RefreshAuthorizedShopAsync asks the API for
 * the authorized shops and caches them. When the requested shop is among them, it applies that
 * shop, saves the account and then clears the account's taxonomy caches.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    public partial class TikTokShopManager
    {
        private async Task SaveSubmissionAsync(IList<TikTokShopListing> rows, IList<TikTokShopListing> skuRows, TikTokShopProductData productData, CreateProductData responseData, string categoryId = null)
        {
            var submittedOn = DateTime.UtcNow;
            // If the response carries no product ID, the ID already stored on the first row is
            // kept. This means rows must not be empty, or First throws.
            var tikTokProductId = string.IsNullOrEmpty(responseData?.ProductId) ? rows.First().TikTokProductId : responseData.ProductId;
            // Warnings without text are dropped. A null response or a null warning list gives an
            // empty list, so no issues are recorded.
            var warnings = responseData?.Warnings?.Where(warning => !string.IsNullOrWhiteSpace(warning?.Message)).ToList() ?? new List<ProductWarning>();
            var skuRowIds = skuRows.Select(row => row.Id).ToHashSet();
            foreach (var row in rows)
            {
                // The product-level row (CombinationId 0) is always updated. A combination row is
                // updated only if it was part of this submission. For example, combination 15 is
                // skipped unless its row Id is among skuRows.
                if (!skuRowIds.Contains(row.Id) && row.CombinationId != 0)
                    continue;
                // IDs longer than 50 characters are cut to 50 before storing.
                row.TikTokProductId = CommonHelper.EnsureMaximumLength(tikTokProductId, 50);
                if (!row.IsParent)
                {
                    // Looks for a matching SKU by seller SKU first. If none matches, it compares
                    // the external SKU ID with the combination ID, or with the product ID when
                    // there is no combination. For example, a row for product 42 with combination
                    // 0 is matched against "42".
                    var sku = responseData?.Skus?.FirstOrDefault(item => string.Equals(item.SellerSku, row.Sku, StringComparison.InvariantCulture)) ?? responseData?.Skus?.FirstOrDefault(item => string.Equals(item.ExternalSkuId, (row.CombinationId > 0 ? row.CombinationId : row.ProductId).ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCulture));
                    // When no SKU matches, the SKU ID already on the row is kept.
                    if (!string.IsNullOrEmpty(sku?.Id))
                        row.TikTokSkuId = CommonHelper.EnsureMaximumLength(sku.Id, 50);
                }
                // A manually overridden category is left alone. Otherwise categoryId is written,
                // cut to 20 characters, even when it is null.
                if (!row.CategoryOverride)
                    row.CategoryId = CommonHelper.EnsureMaximumLength(categoryId, 20);
                row.DataHash = productData.Hash;
                // Price and quantity are updated only when productData holds an entry for this
                // row's Id. Rows without an entry keep their previous values.
                if (productData.Prices.TryGetValue(row.Id, out var price))
                    row.LastPrice = price;

                if (productData.Quantities.TryGetValue(row.Id, out var quantity))
                    row.LastQuantity = quantity;
                // A successful submission resets the retry counter and clears the last error.
                row.Attempts = 0;
                row.NextAttemptOnUtc = null;
                row.LastError = null;
                // Warnings are stored as indented JSON of the form {"warnings": [...]}. With no
                // warnings, the field is cleared so older issues do not linger.
                row.LastIssues = warnings.Any() ? JsonConvert.SerializeObject(new
                {
                    warnings
                },
                Formatting.Indented) : null;
                // Every row in one call shares the same submission timestamp.
                row.SubmittedOnUtc = submittedOn;
                row.TikTokStatus = "submitted_for_review";
                row.Status = TikTokShopListingStatus.Submitted;
                // Each row is saved with its own update call.
                await _listingService.UpdateListingAsync(row);
            }
        }

        /// <summary>
        /// Returns at most 20 brands that have an ID, plus an error text. A blank name returns an
        /// empty list with no error, and no API call is made.
        /// </summary>
        private async Task<(IList<Brand> Brands, string Error)> GetBrandsAsync(TikTokShopAccount account, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return (new List<Brand>(), null);
            if (!TikTokShopAccountService.HasCredentials(account))
                return (new List<Brand>(), "missing_valid_token");

            var response = (await CallWithCategoryVersionAsync(account, () => _httpClient.GetBrandsAsync(account, name, null))).Response;
            // On failure the error is logged with the response details, and the API error is
            // returned with an empty list.
            if (!response.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error, "brand_search_failed" + name + "_failed," + response.Error, response.FormatDetails());
                return (new List<Brand>(), response.Error);
            }

            return (response.Data?.Brands?.Where(brand => !string.IsNullOrEmpty(brand.Id)).Take(20).ToList() ?? new List<Brand>(), null);
        }
        /// <summary>
        /// Returns null when nothing had to change or the switch succeeded. Otherwise it returns an
        /// error text. A blank ID, or one equal to the current ShopId after trimming
        /// (case-sensitive), returns at once.
        /// </summary>
        public async Task<string> RefreshAuthorizedShopAsync(string shopId, TikTokShopAccount account)
        {
            if (string.IsNullOrWhiteSpace(shopId) || string.Equals(shopId.Trim(), account.ShopId, StringComparison.InvariantCulture))
                return null;

            var response = await _httpClient.GetAuthorizedShopsAsync(account);
            if (!response.IsSuccess)
                return response.Error;

            // Shops without a cipher are discarded. The remaining list is cached before the match
            // is attempted, so the cache is refreshed even when the requested shop is missing.
            var authorizedShops = response.Data?.Shops?.Where(shop => !string.IsNullOrEmpty(shop.Cipher)).ToList() ?? new List<AuthorizedShop>();
            await CacheShopsAsync(account, authorizedShops);
            // The requested identifier is compared against each shop's ID and cipher by
            // IdentifiersMatch.
            var shop = authorizedShops.FirstOrDefault(item => TikTokShopProductPayloadBuilder.IdentifiersMatch(item.Id, item.Cipher, shopId));
            if (shop is null)
                return "selected_shop_no_longer_authorized" + shopId + "_no_longer_authorized";

            // The shop is applied and the tokens cached before the account is saved. The caches
            // are then cleared because they are keyed by account Id, and entries loaded for the
            // previous shop would otherwise be served.
            ApplyShop(account, shop);
            TikTokShopHttpClient.SetCachedTokens(account);
            await _accountService.UpdateAccountAsync(account);
            await ClearAccountCacheAsync(account);

            await _logService.LogAsync(account, TikTokShopLogType.Authentication, TikTokShopLogLevel.Information, "active_shop_" + account.ShopName + "_" + account.Region + "_" + account.ShopCode + "_selected");

            return null;
        }
    }
}
