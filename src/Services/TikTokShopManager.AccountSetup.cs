/*
 * Manages a TikTok Shop account's connection after authorization. It checks the OAuth state sent
 * back to the callback and records a declined authorization. It caches the shops and warehouses
 * the API returns, lets the seller pick a shop, and wipes every token and shop field on
 * disconnect. Shop and warehouse lists live in the static cache under keys built from the account
 * id. GetCachedShopsAsync and GetCachedWarehousesAsync therefore return data only after
 * CacheShopsAsync or LoadWarehousesAsync has stored it, and only until CatalogCacheTime runs out.
 * Two static helpers build root-first category paths and decide whether a category can take
 * products.
 */
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    public virtual async Task<TikTokShopAccount> GetAccountByOAuthStateAsync(string state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return null;

        state = state.Trim();
        // The account id is the text before the first dot. For example, "42.xyz" looks up account
        // 42, while ".xyz" (dot at index 0) or "xyz" (no dot) return null before any database
        // read.
        var separatorIndex = state.IndexOf('.');
        if (separatorIndex <= 0 || !int.TryParse(state[..separatorIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountId))
            return null;

        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null || string.IsNullOrEmpty(account.OAuthState))
            return null;

        // The whole trimmed state, id prefix included, is compared with the stored value.
        // FixedTimeEquals takes the same time for any content of equal length and returns false
        // when the lengths differ.
        var received = Encoding.UTF8.GetBytes(state);
        var expected = Encoding.UTF8.GetBytes(account.OAuthState!);
        if (!CryptographicOperations.FixedTimeEquals(expected, received))
            return null;
        // A matching state is still refused if it has no creation time or is older than
        // OAuthStateLifetime. If the lifetime were ten minutes, a state created at 12:00 would
        // fail from just after 12:10.
        if (!account.OAuthStateCreatedUtc.HasValue || account.OAuthStateCreatedUtc.Value.Add(TikTokShopDefaults.OAuthStateLifetime) < DateTime.UtcNow)
            return null;

        return account;
    }

    public virtual async Task DeclineAuthorizationAsync(TikTokShopAccount account, string error)
    {
        // Clearing the state and its timestamp before saving means the same callback state can no
        // longer pass GetAccountByOAuthStateAsync.
        account.OAuthState = null;
        account.OAuthStateCreatedUtc = null;
        await _accountService.UpdateAccountAsync(account);
        // The reason is appended only when error is not blank, so a decline with no error text
        // logs just the declined message.
        await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Warning,
            $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A2AuthorizationDeclined]}{(string.IsNullOrWhiteSpace(error) ? string.Empty : $" {TikTokShopLocales.Localizer.Value[TikTokShopLocales.A7Reason, error]}")}");
    }

    protected virtual async Task CacheShopsAsync(TikTokShopAccount account, IList<AuthorizedShop> shops)
    {
        // Each account has one entry, and each call replaces the previous list with TikTokShopInfo
        // projections of the given shops.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.ShopsCacheKey, account.Id);
        cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
        await _staticCacheManager.SetAsync(cacheKey, shops.Select(shop => new TikTokShopInfo
        {
            Id = shop.Id,
            Name = shop.Name,
            Region = shop.Region,
            Code = shop.Code,
            SellerType = shop.SellerType
        }).ToList());
    }

    public virtual async Task<IList<TikTokShopInfo>> GetCachedShopsAsync(TikTokShopAccount account)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.ShopsCacheKey, account.Id);
        // A missing or expired entry yields an empty list instead of null, so callers can
        // enumerate the result without a null check.
        return await _staticCacheManager.GetAsync(cacheKey, (List<TikTokShopInfo>)null) ?? [];
    }

    /// <summary>
    /// Returns null on success and a localized message when the id is not in the cached list. Once
    /// the cache expires, every selection fails until shops are cached again.
    /// </summary>
    public virtual async Task<string> SelectShopAsync(TikTokShopAccount account, string shopId)
    {
        // The id is matched exactly and case-sensitively against the cached shops only; no API
        // call is made.
        var selected = (await GetCachedShopsAsync(account)).FirstOrDefault(shop => string.Equals(shop.Id, shopId, StringComparison.InvariantCulture));
        if (selected == null)
            return TikTokShopLocales.Localizer.Value[TikTokShopLocales.A36SelectedShopNotFound];
        // Id and name are cut to at most 50 and 200 characters before the account is saved.
        account.ShopId = CommonHelper.EnsureMaximumLength(selected.Id, 50);
        account.ShopName = CommonHelper.EnsureMaximumLength(selected.Name, 200);
        await _accountService.UpdateAccountAsync(account);
        await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Success, TikTokShopLocales.Localizer.Value[TikTokShopLocales.A119ShopSelected, selected.DisplayName]);
        return null;
    }

    public virtual async Task DisconnectAsync(TikTokShopAccount account)
    {
        // Tokens are first dropped from the HTTP client's token cache, then every token, seller,
        // OAuth state and shop field is nulled. WarehouseId, WarehouseName and Region are left as
        // they are.
        TikTokShopHttpClient.ClearTokens(account);
        account.AccessToken = null;
        account.AccessTokenExpiresOnUtc = null;
        account.RefreshToken = null;
        account.RefreshTokenExpiresOnUtc = null;
        account.OpenId = null;
        account.SellerName = null;
        account.SellerBaseRegion = null;
        account.GrantedScopes = null;
        account.OAuthState = null;
        account.OAuthStateCreatedUtc = null;
        account.ConnectedOnUtc = null;
        account.ShopId = null;
        account.ShopCipher = null;
        account.ShopCode = null;
        account.ShopName = null;
        account.SellerType = null;
        await _accountService.UpdateAccountAsync(account);
        await ClearAccountCacheAsync(account);
        await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Warning, TikTokShopLocales.Localizer.Value[TikTokShopLocales.A6Disconnected]);
    }

    /// <summary>
    /// Fetches warehouses, caches them per account and may assign or rename the account's warehouse
    /// as a side effect. Returns the list with a null error on success, or an empty list with a
    /// message on failure.
    /// </summary>
    public virtual async Task<(IList<TikTokShopWarehouseInfo> Warehouses, string Error)> LoadWarehousesAsync(TikTokShopAccount account)
    {
        // Without credentials no request is sent, and the shop-selection message is returned
        // instead.
        if (!TikTokShopAccountService.HasCredentials(account))
            return (new List<TikTokShopWarehouseInfo>(), TikTokShopLocales.Localizer.Value[TikTokShopLocales.A36ShopSelectionRequired]);

        var response = await _httpClient.GetWarehousesAsync(account);
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error, $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A87WarehousesFetchFailed]} {response.Error}", response.FormatDetails());
            return (new List<TikTokShopWarehouseInfo>(), response.Error);
        }

        // Entries without an id are dropped. A missing Data or Warehouses list gives an empty
        // list, which is still cached below.
        var warehouses = (response.Data?.Warehouses ?? [])
            .Where(warehouse => !string.IsNullOrEmpty(warehouse.Id))
            .Select(warehouse => new TikTokShopWarehouseInfo
            {
                Id = warehouse.Id,
                Name = warehouse.Name,
                Type = warehouse.Type,
                EffectStatus = warehouse.EffectStatus,
                IsDefault = warehouse.IsDefault
            }).ToList();

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.WarehousesCacheKey, account.Id);
        cacheKey.CacheTime = TikTokShopDefaults.CatalogCacheTime;
        await _staticCacheManager.SetAsync(cacheKey, warehouses);

        // Only warehouses whose type equals the sales type (ignoring case) are candidates for
        // automatic selection.
        var salesWarehouses = warehouses.Where(warehouse => string.Equals(warehouse.Type, TikTokShopDefaults.WarehouseTypeSalesWarehouse, StringComparison.InvariantCultureIgnoreCase)).ToList();
        if (string.IsNullOrWhiteSpace(account.WarehouseId))
        {
            // The default sales warehouse wins, then the first sales warehouse. For example, [A
            // sales, B sales default, C return] picks B, and [A sales, C return] picks A. With no
            // sales warehouse the account stays unassigned.
            var defaultWarehouse = salesWarehouses.FirstOrDefault(item => item.IsDefault) ?? salesWarehouses.FirstOrDefault();
            if (defaultWarehouse != null)
            {
                account.WarehouseId = CommonHelper.EnsureMaximumLength(defaultWarehouse.Id, 50);
                account.WarehouseName = CommonHelper.EnsureMaximumLength(defaultWarehouse.Name, 400);
                await _accountService.UpdateAccountAsync(account);
            }
        }
        else
        {
            // An existing selection is never replaced here. Only its stored name is refreshed when
            // the API reports a different one, and an id the API no longer returns is left
            // untouched.
            var selectedWarehouse = warehouses.FirstOrDefault(item => string.Equals(item.Id, account.WarehouseId, StringComparison.InvariantCulture));
            if (selectedWarehouse != null && !string.Equals(selectedWarehouse.Name, account.WarehouseName, StringComparison.InvariantCulture))
            {
                account.WarehouseName = CommonHelper.EnsureMaximumLength(selectedWarehouse.Name, 400);
                await _accountService.UpdateAccountAsync(account);
            }
        }

        // The success entry counts and names every warehouse, not only the sales ones.
        await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Success,
            $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A75WarehousesLoaded, warehouses.Count]}: {string.Join(", ", warehouses.Select(warehouse => warehouse.DisplayName))}", response.FormatDetails());
        return (warehouses, null);
    }

    public virtual async Task<IList<TikTokShopWarehouseInfo>> GetCachedWarehousesAsync(TikTokShopAccount account)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.WarehousesCacheKey, account.Id);
        return await _staticCacheManager.GetAsync(cacheKey, (List<TikTokShopWarehouseInfo>)null) ?? [];
    }

    /// <summary>
    /// Unlike GetBrandsAsync, this passes no category, does not cache and does not log failures.
    /// </summary>
    public virtual async Task<(IList<Brand> Brands, string Error)> SearchBrandsAsync(TikTokShopAccount account, string name)
    {
        var response = await _httpClient.GetBrandsAsync(account, name, null);
        return response.IsSuccess
            ? (response.Data?.Brands ?? [], null)
            : ([], response.Error);
    }

    public virtual async Task<(IList<string> Names, string Error)> LoadShippingProviderNamesAsync(TikTokShopAccount account)
    {
        // Only the orders this search returns are scanned. The first one with a delivery option id
        // and a shipping type other than the TikTok one supplies the option used to ask for
        // providers.
        var order = (await _tikTokOrderService.SearchAsync(account.Id, null, null, null, null, null, null, false, 0, 50))
            .FirstOrDefault(item => !string.IsNullOrEmpty(item.DeliveryOptionId) && !string.Equals(item.ShippingType, TikTokShopDefaults.ShippingTypeTikTok, StringComparison.InvariantCultureIgnoreCase));
        if (order == null)
            return ([], TikTokShopLocales.Localizer.Value[TikTokShopLocales.A86DeliveryOptionsUnavailable]);

        var result = await GetShippingProvidersAsync(account, order.DeliveryOptionId);
        // Blank names are removed and duplicates collapsed. result.Error is passed through even
        // when some names were found.
        var names = result.ShippingProviders
            .Select(provider => provider.Name)
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct()
            .ToList();
        return (names, result.Error);
    }

    protected static IList<TikTokShopCategoryInfo> GetCategoryInfos(IEnumerable<TikTokCategory> categories, IList<TikTokCategory> tree)
    {
        // If tree holds duplicate ids the first occurrence is kept, so building the dictionary
        // does not fail on duplicates.
        var byId = tree.GroupBy(category => category.Id).ToDictionary(group => group.Key, group => group.First());
        return categories.Select(category =>
        {
            var names = new List<string>();
            var ancestors = new HashSet<string>();
            // The walk stops at an empty or "0" parent id, at a parent missing from tree, or at an
            // id already visited, which ends cycles. Each name is inserted at the front, so
            // Knives(parent 2) → Kitchen(parent 1) → Home(parent "0") yields "Home > Kitchen >
            // Knives".
            for (var item = category; item != null && ancestors.Add(item.Id); item = !string.IsNullOrEmpty(item.ParentId) && item.ParentId != "0" && byId.TryGetValue(item.ParentId, out var parent) ? parent : null)
                names.Insert(0, item.LocalName);
            return new TikTokShopCategoryInfo
            {
                Id = category.Id,
                Name = category.LocalName,
                Path = string.Join(" > ", names.Where(name => !string.IsNullOrWhiteSpace(name)))
            };
        }).ToList();
    }

    /// <summary>
    /// A category qualifies only as a leaf. It must also either list no permission statuses or
    /// include the available status in any letter case.
    /// </summary>
    protected static bool IsUsableCategory(TikTokCategory category) => category.IsLeaf && (category.PermissionStatuses == null || !category.PermissionStatuses.Any() || category.PermissionStatuses.Contains(TikTokShopDefaults.AvailableCategoryStatus, StringComparer.InvariantCultureIgnoreCase));
}
