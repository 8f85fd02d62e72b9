using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Commands.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Models.Product;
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
        var separatorIndex = state.IndexOf('.');
        if (separatorIndex <= 0 || !int.TryParse(state[..separatorIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountId))
            return null;

        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null || string.IsNullOrEmpty(account.OAuthState))
            return null;

        var received = Encoding.UTF8.GetBytes(state);
        var expected = Encoding.UTF8.GetBytes(account.OAuthState!);
        if (!CryptographicOperations.FixedTimeEquals(expected, received))
            return null;
        if (!account.OAuthStateCreatedUtc.HasValue || account.OAuthStateCreatedUtc.Value.Add(TikTokShopDefaults.OAuthStateLifetime) < DateTime.UtcNow)
            return null;

        return account;
    }

    public virtual async Task DeclineAuthorizationAsync(TikTokShopAccount account, string error)
    {
        account.OAuthState = null;
        account.OAuthStateCreatedUtc = null;
        await _accountService.UpdateAccountAsync(account);
        await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Warning,
            $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A2AuthorizationDeclined]}{(string.IsNullOrWhiteSpace(error) ? string.Empty : $" {TikTokShopLocales.Localizer.Value[TikTokShopLocales.A7Reason, error]}")}");
    }

    private sealed class TikTokShopAuthorizationSaveConflictException(Exception exception) : Exception(exception.Message, exception)
    {
    }

    public virtual async Task<TikTokShopConnectionResult> CompleteAuthorizationAsync(TikTokShopAccount account, string code)
    {
        await a.WaitAsync();
        try
        {
            var project = await _accountService.GetProjectAsync(account.ProjectId)
                ?? throw new InvalidOperationException(TikTokShopLocales.Localizer.Value[TikTokShopLocales.A5CommunicationError, TikTokShopLocales.Localizer.Value[TikTokShopLocales.A90Unavailable]]);
            var settings = await _httpClient.GetActiveSettingsAsync(project);
            var redirectUri = (settings.IsEnabled ? settings.CallbackUri : null) ?? account.CallbackUri;
            var refreshAccessToken = account.AccessToken;
            var refreshRefreshToken = account.RefreshToken;
            var authorization = await _httpClient.CompleteAuthorizationAsync(code, settings, redirectUri)
                ?? throw new InvalidOperationException(TikTokShopLocales.Localizer.Value[TikTokShopLocales.A22AuthenticationDataMissing]);
            TikTokShopAccount savedAccount;
            try
            {
                savedAccount = await _accountService.CompleteAuthorizationAsync(
                    account.Id,
                    authorization.AccessToken ?? string.Empty,
                    authorization.AccessTokenExpiresOnUtc,
                    authorization.RefreshToken,
                    authorization.RefreshTokenExpiresOnUtc,
                    authorization.OpenId,
                    authorization.SellerName,
                    authorization.SellerBaseRegion,
                    authorization.GrantedScopes,
                    refreshAccessToken,
                    refreshRefreshToken);
            }
            catch (DbException exception) when (TikTokShopAccountService.IsConcurrencyException(exception))
            {
                throw new TikTokShopAuthorizationSaveConflictException(exception);
            }
            TikTokShopHttpClient.ClearTokens(account);
            var shopsResponse = await _httpClient.GetAuthorizedShopsAsync(savedAccount, settings);
            var shops = shopsResponse.Data?.Shops ?? [];
            await CacheShopsAsync(savedAccount, shops);
            await _logService.LogAsync(savedAccount, TikTokShopLogType.Connection, TikTokShopLogLevel.Success,
                TikTokShopLocales.Localizer.Value[TikTokShopLocales.A3Connected],
                $"Response: Type=OAuthTokenData, AccessToken={(char.IsDigit(savedAccount.TokenAtRest!.TokenVersion[0]) ? savedAccount.TokenAtRest!.TokenVersion : "present")}, AccessTokenExpiresOnUtc={savedAccount.AccessTokenExpiresOnUtc:o}, RefreshToken={(char.IsDigit(savedAccount.TokenAtRest!.TokenVersion[0]) ? savedAccount.TokenAtRest!.TokenVersion : "present")}, RefreshTokenExpiresOnUtc={savedAccount.RefreshTokenExpiresOnUtc:o}, OpenId={savedAccount.OpenId ?? string.Empty}, SellerName={savedAccount.SellerName ?? string.Empty}, SellerBaseRegion={savedAccount.SellerBaseRegion ?? string.Empty}, GrantedScopes={savedAccount.GrantedScopes ?? string.Empty}\n\nResponse: Type=AuthorizedShops, shops=[{string.Join(", ", shops.Select(shop => $"{{ID={shop.Id}, Name={shop.Name}, Region={shop.Region}, Code={shop.Code}, SellerType={shop.SellerType}}}"))}]");
            return new TikTokShopConnectionResult(true, new TikTokShopInfo { Name = savedAccount.SellerName }, shops);
        }
        catch (WebException exception) when (exception.Status == WebExceptionStatus.Timeout)
        {
            return new TikTokShopConnectionResult(false, null, [], TikTokShopLocales.Localizer.Value[TikTokShopLocales.A89TimedOut]);
        }
        catch (Exception exception)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Error,
                $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A4CommunicationError, exception.Message]}\n\nException: {exception}");
            return new TikTokShopConnectionResult(false, null, [], exception.Message);
        }
        finally
        {
            a.Release();
        }
    }

    protected virtual async Task CacheShopsAsync(TikTokShopAccount account, IList<AuthorizedShop> shops)
    {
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
        return await _staticCacheManager.GetAsync(cacheKey, (List<TikTokShopInfo>)null) ?? [];
    }

    public virtual async Task<string> SelectShopAsync(TikTokShopAccount account, string shopId)
    {
        var selected = (await GetCachedShopsAsync(account)).FirstOrDefault(shop => string.Equals(shop.Id, shopId, StringComparison.InvariantCulture));
        if (selected == null)
            return TikTokShopLocales.Localizer.Value[TikTokShopLocales.A36SelectedShopNotFound];
        account.ShopId = CommonHelper.EnsureMaximumLength(selected.Id, 50);
        account.ShopName = CommonHelper.EnsureMaximumLength(selected.Name, 200);
        await _accountService.UpdateAccountAsync(account);
        await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Success, TikTokShopLocales.Localizer.Value[TikTokShopLocales.A119ShopSelected, selected.DisplayName]);
        return null;
    }

    public virtual async Task DisconnectAsync(TikTokShopAccount account)
    {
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

    public virtual async Task<TikTokShopConnectionResult> TestConnectionAsync(TikTokShopAccount account)
    {
        try
        {
            var project = await _accountService.GetProjectAsync(account.ProjectId)
                ?? throw new InvalidOperationException(TikTokShopLocales.Localizer.Value[TikTokShopLocales.A5CommunicationError, TikTokShopLocales.Localizer.Value[TikTokShopLocales.A90Unavailable]]);
            var settings = await _httpClient.GetActiveSettingsAsync(project);
            var response = await _httpClient.GetAuthorizedShopsAsync(account, settings);
            var shops = response.Data?.Shops ?? [];
            var isConnected = shops.Any();
            await CacheShopsAsync(account, shops);
            return new TikTokShopConnectionResult(isConnected, new TikTokShopInfo { Name = account.SellerName }, shops);
        }
        catch (WebException exception) when (exception.Status == WebExceptionStatus.Timeout)
        {
            return new TikTokShopConnectionResult(false, null, [], TikTokShopLocales.Localizer.Value[TikTokShopLocales.A89TimedOut]);
        }
        catch (Exception exception)
        {
            return new TikTokShopConnectionResult(false, null, [], exception.Message);
        }
    }

    public virtual async Task<(IList<TikTokShopWarehouseInfo> Warehouses, string Error)> LoadWarehousesAsync(TikTokShopAccount account)
    {
        if (!TikTokShopAccountService.HasCredentials(account))
            return (new List<TikTokShopWarehouseInfo>(), TikTokShopLocales.Localizer.Value[TikTokShopLocales.A36ShopSelectionRequired]);

        var response = await _httpClient.GetWarehousesAsync(account);
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Error, $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A87WarehousesFetchFailed]} {response.Error}", response.FormatDetails());
            return (new List<TikTokShopWarehouseInfo>(), response.Error);
        }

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

        var allowedTypes = warehouses.Where(warehouse => string.Equals(warehouse.Type, TikTokShopDefaults.WarehouseTypeSalesWarehouse, StringComparison.InvariantCultureIgnoreCase)).ToList();
        if (string.IsNullOrWhiteSpace(account.WarehouseId))
        {
            var defaultWarehouse = allowedTypes.FirstOrDefault(item => item.IsDefault) ?? allowedTypes.FirstOrDefault();
            if (defaultWarehouse != null)
            {
                account.WarehouseId = CommonHelper.EnsureMaximumLength(defaultWarehouse.Id, 50);
                account.WarehouseName = CommonHelper.EnsureMaximumLength(defaultWarehouse.Name, 400);
                await _accountService.UpdateAccountAsync(account);
            }
        }
        else
        {
            var selectedWarehouse = warehouses.FirstOrDefault(item => string.Equals(item.Id, account.WarehouseId, StringComparison.InvariantCulture));
            if (selectedWarehouse != null && !string.Equals(selectedWarehouse.Name, account.WarehouseName, StringComparison.InvariantCulture))
            {
                account.WarehouseName = CommonHelper.EnsureMaximumLength(selectedWarehouse.Name, 400);
                await _accountService.UpdateAccountAsync(account);
            }
        }

        await _logService.LogAsync(account, TikTokShopLogType.Catalog, TikTokShopLogLevel.Success,
            $"{TikTokShopLocales.Localizer.Value[TikTokShopLocales.A75WarehousesLoaded, warehouses.Count]}: {string.Join(", ", warehouses.Select(warehouse => warehouse.DisplayName))}", response.FormatDetails());
        return (warehouses, null);
    }

    public virtual async Task<IList<TikTokShopWarehouseInfo>> GetCachedWarehousesAsync(TikTokShopAccount account)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.WarehousesCacheKey, account.Id);
        return await _staticCacheManager.GetAsync(cacheKey, (List<TikTokShopWarehouseInfo>)null) ?? [];
    }

    public virtual async Task<(IList<Brand> Brands, string Error)> SearchBrandsAsync(TikTokShopAccount account, string name)
    {
        var response = await _httpClient.SearchBrandsAsync(account, name);
        return response.IsSuccess
            ? ((IList<Brand>)(response.Data?.Brands ?? []), null)
            : ([], response.Error);
    }

    public virtual async Task<(IList<string> Names, string Error)> LoadShippingProviderNamesAsync(TikTokShopAccount account)
    {
        var order = (await _tikTokOrderService.SearchAsync(account.Id, null, null, null, null, null, null, false, 0, 50))
            .FirstOrDefault(item => !string.IsNullOrEmpty(item.DeliveryOptionId) && !string.Equals(item.ShippingType, TikTokShopDefaults.ShippingTypeTikTok, StringComparison.InvariantCultureIgnoreCase));
        if (order == null)
            return ([], TikTokShopLocales.Localizer.Value[TikTokShopLocales.A86DeliveryOptionsUnavailable]);

        var result = await GetShippingProvidersAsync(account, order.DeliveryOptionId);
        var names = result.Providers
            .Select(provider => provider.Name)
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct()
            .ToList();
        return (names, result.Error);
    }

    public virtual async Task<(IList<TikTokCategory> Categories, string Error)> GetCategoriesAsync(TikTokShopAccount account, string keyword = null)
    {
        var response = await _httpClient.GetCategoriesAsync(account);
        if (!response.IsSuccess)
            return ([], response.Error);

        var categories = response.Data?.Categories ?? [];
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TikTokShopDefaults.CategoriesCacheKey, account.Id);
        cacheKey.CacheTime = TikTokShopDefaults.CategoryCacheTime;
        var tree = await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var metadataResponse = await _httpClient.GetCategoryMetadataAsync(account);
            return metadataResponse.IsSuccess && metadataResponse.Data?.Items != null
                ? metadataResponse.Data.Items
                : categories;
        }) ?? categories;

        IEnumerable<TikTokCategory> matches = TikTokShopDefaults.AddListingCategoryOverride is { } overridden
            && tree.FirstOrDefault(category => category.Id == overridden && IsUsableCategory(category)) is TikTokCategory forced
            ? [forced]
            : tree.Where(IsUsableCategory);
        if (!string.IsNullOrWhiteSpace(keyword))
            matches = matches.Where(category => GetCategoryInfos(categories, tree).Any(info => info.Id == category.Id && info.Path.Contains(keyword, StringComparison.InvariantCultureIgnoreCase)));

        return ([.. matches.OrderBy(category => string.Join(" > ", GetCategoryInfos(categories, tree).Where(info => info.Id == category.Id).Select(info => info.Path))).Take(2000)], null);
    }

    protected static IList<TikTokShopCategoryInfo> GetCategoryInfos(IEnumerable<TikTokCategory> categories, IList<TikTokCategory> tree)
    {
        var byId = tree.GroupBy(category => category.Id).ToDictionary(group => group.Key, group => group.First());
        return categories.Select(category =>
        {
            var names = new List<string>();
            var ancestors = new HashSet<string>();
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

    protected static bool IsUsableCategory(TikTokCategory category) => category.IsLeaf && (category.PermissionStatuses == null || !category.PermissionStatuses.Any() || category.PermissionStatuses.Contains(TikTokShopDefaults.AvailableCategoryStatus, StringComparer.InvariantCultureIgnoreCase));
}
