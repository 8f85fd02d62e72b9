/*
 * Reads category attributes and shipping providers from TikTok Shop through the shared HTTP
 * client. Successful results are kept in the static cache per account, so repeated lookups skip
 * the API. API entries without an id are dropped before caching. A failure is logged with the
 * response details and returned as an error with an empty list.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Data;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    /// <summary>
    /// Loads the attributes of a TikTok Shop category, from the cache when they are already there.
    /// </summary>
    /// <param name="account">The account whose token should authorize the request.</param>
    /// <param name="categoryId">The category whose attributes are loaded.</param>
    public async Task<(IList<CategoryAttribute> Attributes, string? Error)> GetCategoryAttributesAsync(TikTokShopAccount account, string categoryId)
    {
        // A blank category id returns an empty list and a null error without contacting the API.
        if (string.IsNullOrWhiteSpace(categoryId))
            return ([], null);

        if (!TikTokShopAccountService.HasCredentials(account))
            return ([], "TikTok Shop authorization required");

        categoryId = categoryId.Trim();

        // The trimmed id is looked up in the cache first, and any non-null cached list is returned
        // as is.
        var cached = await GetCachedCategoryAttributesAsync(account, categoryId);
        if (cached is not null)
            return (cached, null);

        // The request runs through CallWithCategoryVersionAsync, and only the response part of its
        // tuple is used here.
        var (response, _) = await CallWithCategoryVersionAsync(account, () => _httpClient.GetCategoryAttributesAsync(account, categoryId));
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error,
                $"Could not load attributes for category {categoryId}: {response.Error}", response.FormatDetails());
            return ([], response.Error);
        }

        var attributes = response.Data?.Attributes?.Where(attribute => !string.IsNullOrEmpty(attribute.Id)).ToList() ?? [];

        // The key pairs the trimmed id with account.CategoryVersion as read after the call, so
        // lists stored under different category versions stay apart.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.AttributesCacheKey,
            account.Id, $"{categoryId.Trim()}:{account.CategoryVersion}");
        cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
        await _staticCacheManager.SetAsync(cacheKey, attributes);

        return (attributes, null);
    }

    /// <summary>
    /// Lists the shipping providers TikTok Shop associates with a delivery option, caching the result.
    /// </summary>
    public async Task<(IList<ShippingProvider> ShippingProviders, string? Error)> GetShippingProvidersAsync(TikTokShopAccount account, string deliveryOptionId)
    {
        // A blank id returns an empty list with an empty, non-null error string, and nothing is
        // requested.
        if (string.IsNullOrWhiteSpace(deliveryOptionId))
            return ([], "");

        // Entries are keyed by account id and trimmed delivery option id, and kept for
        // BrandCacheTime rather than the catalog cache time.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.ProvidersCacheKey,
            account.Id, deliveryOptionId.Trim());
        cacheKey.CacheTime = TikTokShopDefaults.BrandCacheTime;

        var cached = await _staticCacheManager.GetAsync(cacheKey, default(List<ShippingProvider>));
        if (cached is not null)
            return (cached, null);

        var response = await _httpClient.GetShippingProvidersAsync(account, deliveryOptionId.Trim());
        if (!response.IsSuccess)
        {
            // The error code for options fulfilled by TikTok gets its own explanatory message; any
            // other failure uses the API's error text.
            var providersError = response.Code == TikTokShopDefaults.DeliveryOptionFulfilledByTikTokErrorCode
                ? $"Could not load shipping providers for delivery option '{deliveryOptionId}': it's fulfilled by TikTok, which seller-managed products can't use."
                : response.Error;

            await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error,
                $"Could not load shipping providers for delivery option '{deliveryOptionId}': {providersError}",
                response.FormatDetails());
            // The failure is logged before ThrowIfRateLimited runs, so the log entry exists
            // whether or not that call throws.
            ThrowIfRateLimited(response);
            return ([], providersError);
        }

        var providers = response.Data?.ShippingProviders?.Where(provider => !string.IsNullOrEmpty(provider.Id)).ToList() ?? [];

        // The filtered list is cached even when empty, so an option with no couriers is not
        // requested again until the entry expires.
        await _staticCacheManager.SetAsync(cacheKey, providers);

        await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Success,
            $"Loaded {providers.Count} couriers for delivery option '{deliveryOptionId}': {string.Join(", ", providers.Select(provider => provider.Name))}",
            response.FormatDetails());

        return (providers, null);
    }
}
