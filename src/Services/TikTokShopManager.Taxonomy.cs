/*
 * Reads TikTok Shop category data and per-category attributes and rules through the static cache,
 * and adds helpers for deciding listing eligibility, mapping statuses, classifying API errors and
 * upserting listing rows. The category lookups all start from the full list that
 * GetCategoriesAsync returns for a null filter. They pass that list to GetCategoryInfos alongside
 * the chosen subset. Attribute and rule cache keys combine the account Id with
 * "categoryId:CategoryVersion", so changing the account's category version makes older entries
 * unreachable. ClearAccountCacheAsync removes one account's entries, and ClearCacheAsync removes
 * everything under the plugin prefix.
 */
using System.Globalization;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Data;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    public partial class TikTokShopManager
    {
        #region Taxonomy and reference data

        /// <summary>
        /// Search cached categories by ID or path fragment.
        /// </summary>
        public virtual async Task<(IList<TikTokShopCategoryInfo> Categories, string Error)> SearchCategoriesAsync(TikTokShopAccount account, string text)
        {
            // Blank text returns an empty list without loading categories.
            if (string.IsNullOrWhiteSpace(text))
                return (new List<TikTokShopCategoryInfo>(), null);

            // A null filter loads the full category list. A load error is returned with an empty
            // result.
            var (all, error) = await GetCategoriesAsync(account, null);
            if (!string.IsNullOrEmpty(error))
                return (new List<TikTokShopCategoryInfo>(), error);

            text = text.Trim();

            // Only usable categories are searched, but the whole list goes to GetCategoryInfos as
            // well. A category matches on its exact ID or on a case-insensitive substring of its
            // path. Results are ordered by path and capped at MaxPickerCategories. For example, "
            // Shoes " is trimmed to "Shoes" and matches any path containing "shoes".
            var result = GetCategoryInfos(all.Where(IsUsableCategory), all)
                .Where(category => category.Id == text || (category.Path ?? string.Empty).Contains(text, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(category => category.Path)
                .Take(TikTokShopDefaults.MaxPickerCategories)
                .ToList();

            return (result, null);
        }
        /// <summary>
        /// Suggest categories matching a text.
        /// </summary>
        public virtual async Task<(IList<TikTokShopCategoryInfo> Categories, string Error)> SuggestCategoriesAsync(TikTokShopAccount account, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return (new List<TikTokShopCategoryInfo>(), null);

            // Here the text is passed as the second argument, unlike the full-list load below.
            var (found, error) = await GetCategoriesAsync(account, text);
            if (!string.IsNullOrEmpty(error))
                return (new List<TikTokShopCategoryInfo>(), error);

            // Errors from the full-list load are ignored. If that list is empty, the suggested
            // categories themselves are passed as the full list.
            var (all, _) = await GetCategoriesAsync(account, null);

            // At most 10 usable suggestions are returned.
            return (GetCategoryInfos(found.Where(IsUsableCategory).Take(10), all.Any() ? all : found), null);
        }

        /// <summary>
        /// Resolve display details for one selected/saved TikTok Shop category ID.
        /// </summary>
        public virtual async Task<TikTokShopCategoryInfo> GetCategoryInfoAsync(TikTokShopAccount account, string categoryId)
        {
            if (string.IsNullOrWhiteSpace(categoryId))
                return null;

            var (all, _) = await GetCategoriesAsync(account, null);
            // The trimmed ID must match exactly, including case. An unknown ID gives null.
            var category = all.FirstOrDefault(item => item.Id == categoryId.Trim());

            return category == null ? null : GetCategoryInfos(new[] { category }, all).FirstOrDefault();
        }

        /// <summary>
        /// Fetch cached attributes for a category without making an API call.
        /// Returns null if the attributes have not been cached yet.
        /// </summary>
        public virtual async Task<IList<CategoryAttribute>> GetCachedCategoryAttributesAsync(TikTokShopAccount account, string categoryId)
        {
            if (string.IsNullOrWhiteSpace(categoryId))
                return null;

            // The key combines the account Id with the trimmed category ID, a colon and the
            // current CategoryVersion. For example, category 601 under version "v2" for account 7
            // uses the text "601:v2".
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                TikTokShopDefaults.AttributesCacheKey,
                account.Id,
                categoryId.Trim() + ":" + account.CategoryVersion);

            // The null default means a cache miss returns null rather than fetching anything.
            return await _staticCacheManager.GetAsync<List<CategoryAttribute>>(cacheKey, (List<CategoryAttribute>)null);
        }

        /// <summary>
        /// Names of the attributes a category requires listings to specify.
        /// </summary>
        public static IList<string> GetRequiredAttributeNames(IList<CategoryAttribute> attributes)
        {
            // Only required attributes whose Type equals ProductPropertyType (ignoring case) and
            // that have a non-blank name are included. A null input gives an empty list.
            return attributes?
                .Where(attribute => attribute.IsRequired && string.Equals(attribute.Type, TikTokShopDefaults.ProductPropertyType, StringComparison.InvariantCultureIgnoreCase))
                .Select(attribute => attribute.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Get rules for a TikTok Shop category
        /// </summary>
        /// <param name="categoryId">TikTok Shop category ID</param>
        /// <returns>Category rules with descriptions and detailed rules</returns>
        public virtual async Task<(CategoryRulesData Rules, string Error)> GetCategoryRulesAsync(TikTokShopAccount account, string categoryId)
        {
            // A blank ID returns empty rules with no error.
            if (string.IsNullOrWhiteSpace(categoryId))
                return (new CategoryRulesData(), null);

            categoryId = categoryId.Trim();

            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.RulesCacheKey, account.Id,
                categoryId + ":" + account.CategoryVersion);
            cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;

            // A cache hit returns without calling the API.
            var cached = await _staticCacheManager.GetAsync<CategoryRulesData>(cacheKey, (CategoryRulesData)null);
            if (cached != null)
                return (cached, null);

            var (response, _) = await CallWithCategoryVersionAsync(account, () => _httpClient.GetCategoryRulesAsync(account, categoryId));

            // Failures are logged and not cached, so the next call asks the API again.
            if (!response.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error,
                    $"Failed to get rules for category {categoryId}: {response.Error}", response.FormatDetails());
                return (new CategoryRulesData(), response.Error);
            }

            // A successful response with no data is cached as an empty rules object, so later
            // calls skip the API.
            var rules = response.Data ?? new CategoryRulesData();

            cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.RulesCacheKey, account.Id,
                categoryId + ":" + account.CategoryVersion);
            cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
            await _staticCacheManager.SetAsync(cacheKey, rules);

            return (rules, null);
        }

        /// <summary>
        /// Clear every cached taxonomy and reference dataset for one account.
        /// </summary>
        public virtual async Task ClearAccountCacheAsync(TikTokShopAccount account)
        {
            // Each template is cut just before its "{0}" placeholder, and the account Id and a
            // colon are appended. For account 7, entries are removed whose key starts with that
            // leading text followed by "7:". A template without "{0}" would make IndexOf return -1
            // and the range throw.
            foreach (var prefix in new[]
            {
                TikTokShopDefaults.CategoriesCacheKey,
                TikTokShopDefaults.AttributesCacheKey,
                TikTokShopDefaults.RulesCacheKey,
                TikTokShopDefaults.BrandsCacheKey,
                TikTokShopDefaults.ProvidersCacheKey
            })
            {
                var cachePrefix = prefix.Key[..prefix.Key.IndexOf("{0}", StringComparison.InvariantCulture)];
                await _staticCacheManager.RemoveByPrefixAsync(cachePrefix + account.Id.ToString(CultureInfo.InvariantCulture) + ":");
            }
        }
        /// <summary>
        /// Clear every cached TikTok Shop taxonomy and reference dataset.
        /// </summary>
        public virtual async Task ClearCacheAsync()
        {
            // This removes the entries of every account at once.
            await _staticCacheManager.RemoveByPrefixAsync(TikTokShopDefaults.CacheKeyPrefix);
        }
        #endregion
        #region Maintenance

        /// <summary>
        /// Delete log records past the configured retention
        /// </summary>
        public virtual async Task DeleteOldLogRecordsAsync()
        {
            var settings = await LoadSettingsAsync();

            // A retention of zero or less disables log deletion.
            if (settings.LogRetentionDays <= 0)
                return;

            // For example, a retention of 30 deletes records older than 30 days before now (UTC).
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }

        #endregion
        #region Utilities

        /// <summary>
        /// Whether a listing is listed on TikTok Shop (submitted, active or inactive)
        /// </summary>
        protected static bool IsListed(TikTokShopListing listing) =>
            listing.Status is (TikTokShopListingStatus.Submitted
                or TikTokShopListingStatus.Active
                or TikTokShopListingStatus.Inactive);

        /// <summary>
        /// Map a TikTok Shop listing status to the plugin's internal status
        /// </summary>
        protected static TikTokShopListingStatus GetListingStatus(string tikTokStatus) => tikTokStatus?.Trim().ToUpperInvariant() switch
        {
            "ACTIVATE" => TikTokShopListingStatus.Active,
            "PENDING" => TikTokShopListingStatus.Submitted,
            "FAILED" => TikTokShopListingStatus.Error,
            "DELETED" => TikTokShopListingStatus.Removed,
            _ => TikTokShopListingStatus.Inactive
        };

        /// <summary>
        /// Whether an API error is a permanent listing-validation failure (wrong category,
        /// invalid attributes, image or parameter) rather than a transient API issue
        /// </summary>
        protected static bool IsPermanentListingError<T>(TikTokShopResponse<T> response)
        {
            // Success (code 0), rate limiting and codes in RetryableListingErrorCodes are never
            // treated as permanent.
            if (response.Code == 0 || response.RateLimited || TikTokShopDefaults.RetryableListingErrorCodes.Contains(response.Code))
                return false;

            var code = response.Code.ToString(CultureInfo.InvariantCulture);

            // Any other code whose decimal text begins with "36" or "22" counts as permanent. For
            // example, 36001234 is permanent and 12001234 is not.
            return code.StartsWith("36", StringComparison.InvariantCulture)
                || code.StartsWith("22", StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Get the reason a product cannot be listed as-is, or null if it can
        /// </summary>
        protected virtual async Task<string> GetIneligibilityReasonAsync(TikTokShopAccount account, Product product)
        {
            // Checks run in this order and the first failure is returned. The null check must come
            // first because later checks read the product.
            if (product == null || product.Deleted)
                return "Product does not exist";

            if (product.ProductType != ProductType.SimpleProduct)
                return "Only simple products can be listed";

            if (!product.Published)
                return "Product is not published";

            if (!product.VisibleIndividually)
                return "Product is not visible individually";

            // The product must be visible in the store the account is mapped to.
            if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                return "Product is hidden from the mapped store";

            if (string.Equals(account.SellerType, "CROSS_BORDER", StringComparison.InvariantCultureIgnoreCase))
                return "Cross-border listings are not supported";

            return null;
        }

        /// <summary>
        /// Whether the product (or any combination) has at least one picture
        /// </summary>
        protected virtual async Task<bool> HasPictureAsync(Product product)
        {
            // Asks for at most one product picture. Only when there is none does it scan each
            // combination, stopping at the first one that has a picture.
            if ((await _pictureService.GetPicturesByProductIdAsync(product.Id, 1)).Any())
                return true;

            var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

            foreach (var combination in combinations)
                if ((await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id)).Any())
                    return true;

            return false;
        }


        /// <summary>
        /// Save a listing row, requeuing when asked; returns null row with an error when invalid
        /// </summary>
        protected virtual async Task<(TikTokShopListing Listing, string Error)> SaveListingRowAsync(TikTokShopAccount account,
            int productId, int combinationId, bool isParent, string sku, bool requeue = false)
        {
            var now = DateTime.UtcNow;
            // Rows are identified by account, product and combination.
            var listing = await _listingService.GetListingAsync(account.Id, productId, combinationId);

            if (listing == null)
            {
                // The SKU is validated and checked for uniqueness within the account only when a
                // new row is created. An existing row keeps its stored SKU, and the sku argument
                // is not applied to it.
                var validationError = TikTokShopListingBuilder.ValidateSku(account, sku);
                if (!string.IsNullOrEmpty(validationError))
                    return (null, validationError);

                var skuOwner = await _listingService.GetListingBySkuAsync(account.Id, sku);
                if (skuOwner != null)
                    return (null, $"SKU '{sku}' is already used by product {skuOwner.ProductId}"
                        + (skuOwner.CombinationId > 0 ? $" / combination {skuOwner.CombinationId}" : string.Empty));

                listing = new TikTokShopListing
                {
                    AccountId = account.Id,
                    ProductId = productId,
                    CombinationId = combinationId,
                    IsParent = isParent,
                    Sku = sku,
                    Status = TikTokShopListingStatus.Pending,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                };

                await _listingService.InsertListingAsync(listing);

                return (listing, null);
            }

            // Tracks whether anything changed, so an unchanged row is not written back.
            var dirty = listing.IsParent != isParent;

            listing.IsParent = isParent;
            // A parent row never keeps a SKU ID, so any stored one is cleared.
            if (isParent && !string.IsNullOrEmpty(listing.TikTokSkuId))
            {
                listing.TikTokSkuId = null;
                dirty = true;
            }

            // Requeueing puts the row back to Pending with no attempts, no scheduled retry and no
            // error.
            if (requeue)
            {
                listing.Status = TikTokShopListingStatus.Pending;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                listing.LastError = null;
                dirty = true;
            }

            if (dirty)
                await _listingService.UpdateListingAsync(listing);

            return (listing, null);
        }

        #endregion
    }
}
