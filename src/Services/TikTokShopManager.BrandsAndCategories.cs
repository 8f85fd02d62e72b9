/*
 * Looks up brands and categories through the TikTok Shop HTTP client, with a per-account cache in
 * front of each call. It also builds the OAuth callback URL for a store. Cache keys hash the
 * lowercased search text, so searches that differ only in letter case share one entry. Failed
 * calls are logged, are not cached and return an empty list with the API error.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    public partial class TikTokShopManager
    {
        public async Task<(IList<Brand> Brands, string Error)> GetBrandsAsync(TikTokShopAccount account, string name, string categoryId)
        {
            // A blank name returns an empty list and a null error without a request.
            if (string.IsNullOrWhiteSpace(name))
                return (new List<Brand>(), null);
            // The key hashes the trimmed, lowercased name joined to categoryId by a pipe, so "
            // Acme" and "acme" in the same category share an entry. The request itself sends name
            // as given.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                TikTokShopDefaults.BrandsCacheKey,
                account.Id,
                TikTokShopHttpClient.GetHash(name.Trim().ToLowerInvariant() + "|" + categoryId));
            cacheKey.CacheTime = TikTokShopDefaults.BrandCacheTime;
            var cached = await _staticCacheManager.GetAsync(cacheKey, (List<Brand>)null);
            if (cached != null)
                return (cached, null);
            // Failures are logged as warnings and nothing is cached, so the next call tries the
            // API again.
            var response = await CallWithCategoryVersionAsync(account, () => _httpClient.GetBrandsAsync(account, name, categoryId));
            if (!response.Response.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Warning, "Brand sync failed for '" + name + "'. " + response.Response.Error, response.Response.FormatDetails());
                return (new List<Brand>(), response.Response.Error);
            }
            var brands = response.Response.Data?.Brands?.Where(brand => !string.IsNullOrEmpty(brand.Id)).ToList() ?? new List<Brand>();
            await _staticCacheManager.SetAsync(cacheKey, brands);
            return (brands, null);
        }

        /// <summary>
        /// Takes the store URL, or the current store location when the store has none, and strips
        /// trailing slashes before appending AuthCallbackPath, so a URL ending in '/' gives no
        /// double slash. Success is true only when the result starts with https, compared
        /// case-insensitively.
        /// </summary>
        public async Task<(string BaseUrl, bool Success)> GetAuthBaseUrlAsync(int storeId)
        {
            var store = await _storeService.GetStoreByIdAsync(storeId);
            var url = string.IsNullOrWhiteSpace(store?.Url) ? _webHelper.GetStoreLocation() : store.Url.Trim();
            url = url.TrimEnd('/');
            var callbackUrl = url + TikTokShopDefaults.AuthCallbackPath;
            return (callbackUrl, callbackUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase));
        }

        public async Task<(IList<TikTokCategory> Categories, string Error)> GetCategoriesAsync(TikTokShopAccount account, string keyword)
        {
            // Without credentials no request is made.
            if (!TikTokShopAccountService.HasCredentials(account))
                return (new List<TikTokCategory>(), "Account credentials are missing.");
            // A blank keyword becomes null, so every blank search requests without a keyword and
            // shares one cache entry.
            var categoryKeyword = string.IsNullOrWhiteSpace(keyword) ? null : keyword.Trim();
            // CategoryVersion is part of the hashed key, so a new version starts a fresh set of
            // entries.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                TikTokShopDefaults.CategoriesCacheKey,
                account.Id,
                TikTokShopHttpClient.GetHash(account.CategoryVersion + "|" + categoryKeyword?.ToLowerInvariant()));
            cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
            var cached = await _staticCacheManager.GetAsync(cacheKey, (List<TikTokCategory>)null);
            if (cached != null)
                return (cached, null);
            var response = await CallWithCategoryVersionAsync(account, () => _httpClient.GetCategoriesAsync(account, categoryKeyword));
            if (!response.Response.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error, "Category sync failed" + (categoryKeyword == null ? string.Empty : " for '" + categoryKeyword + "'") + ". " + response.Response.Error, response.Response.FormatDetails());
                return (new List<TikTokCategory>(), response.Response.Error);
            }
            var categories = response.Response.Data?.Categories?.Where(category => !string.IsNullOrEmpty(category.Id)).ToList() ?? new List<TikTokCategory>();
            // The key is rebuilt after the call, so the list is stored under whatever
            // CategoryVersion the account carries then. If CallWithCategoryVersionAsync changed
            // it, the key read above and the key written here differ.
            cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                TikTokShopDefaults.CategoriesCacheKey,
                account.Id,
                TikTokShopHttpClient.GetHash(account.CategoryVersion + "|" + categoryKeyword?.ToLowerInvariant()));
            cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
            await _staticCacheManager.SetAsync(cacheKey, categories);
            return (categories, null);
        }
    }
}
