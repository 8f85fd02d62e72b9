/*
 * Tests and completes the connection of a TikTok Shop account. It stops early when credentials are
 * missing, the authorized-shop call fails or no authorized shop matches the account. Otherwise it
 * copies the matched shop onto the account and saves it. The later seller-type, warehouse,
 * prerequisite and category checks only add warnings, so a result with warnings but no Error still
 * represents a made connection. A final log entry sums up shop, region, token expiry and warnings.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Services.Topics;
using ILogger = Nop.Services.Logging.ILogger;
using System.Xml.Serialization;
using System.Net.Http;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Routing;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    public async Task<TikTokShopConnectionResult> ConnectAsync(TikTokShopAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var result = new TikTokShopConnectionResult();
        // Without credentials no API call is made, and the result carries only the translated
        // error.
        if (!TikTokShopAccountService.HasCredentials(account))
        {
            result.Error = Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.MissingCredentials");
            return result;
        }

        var shopsResponse = await _httpClient.GetAuthorizedShopsAsync(account);
        if (!shopsResponse.IsSuccess)
        {
            await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Error, $"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ComponentGetShopsFailed")}{shopsResponse.Error}", shopsResponse.FormatDetails());
            result.Error = shopsResponse.Error;
            return result;
        }

        // Shops without a cipher are dropped before caching and matching. A missing list becomes
        // empty, which then fails the identity match below.
        var shops = shopsResponse.Data?.Shops?.Where(shop => !string.IsNullOrEmpty(shop.Cipher)).ToList()
            ?? new List<AuthorizedShop>();
        await CacheShopsAsync(account, shops);

        // The first shop that Matches the account is selected. The mismatch error quotes the
        // account's stored shop name and id.
        var selectedShop = shops.FirstOrDefault(shop => Matches(account, shop));
        if (selectedShop is null)
        {
            result.Error = $"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ShopIdentityMismatch")}" +
                           $"({account.ShopName} / {account.ShopId})";
            await _logService.LogAsync(account, TikTokShopLogType.Connection, TikTokShopLogLevel.Error, result.Error, shopsResponse.FormatDetails());
            return result;
        }

        // The account is updated and saved before the optional checks, so the later calls receive
        // it with the shop already applied.
        ApplyShop(account, selectedShop);
        await _accountService.UpdateAccountAsync(account);
        result.ShopName = account.ShopName;
        result.Region = account.Region;
        result.RefreshTokenExpiresOnUtc = account.RefreshTokenExpiresOnUtc;

        // Cross-border sellers always get a fixed warning; the seller type comparison ignores
        // case.
        if (string.Equals(account.SellerType, "CROSS_BORDER", StringComparison.InvariantCultureIgnoreCase))
        {
            result.Warnings.Add(Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ZmallCategoryWarning"));
        }

        var (warehouses, warehouseError) = await LoadWarehousesAsync(account);
        if (!string.IsNullOrEmpty(warehouseError))
        {
            result.Warnings.Add($"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ComponentReadWarehousesFailed")}{warehouseError}");
        }
        else
        {
            // The configured warehouse is matched by exact, case-sensitive id. An empty
            // WarehouseId gives the not-selected warning, and an id missing from the list gives
            // the not-available warning. A found warehouse whose EffectStatus is not ENABLED gives
            // the unavailable warning.
            var warehouse = warehouses.FirstOrDefault(item => string.Equals(item.Id, account.WarehouseId, StringComparison.Ordinal));
            if (warehouse is null)
            {
                result.Warnings.Add(string.IsNullOrEmpty(account.WarehouseId)
                    ? Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.WarehouseNotSelected")
                    : $"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.SelectedWarehouseNotAvailable")}({account.WarehouseId})");
            }
            else if (!string.Equals(warehouse.EffectStatus, "ENABLED", StringComparison.InvariantCultureIgnoreCase))
            {
                result.Warnings.Add($"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.WarehouseUnavailable")}({warehouse.Name} / {warehouse.Id} / {warehouse.EffectStatus}");
            }
        }

        var prerequisites = await _httpClient.CheckListingPrerequisitesAsync(account);
        if (!prerequisites.IsSuccess)
        {
            result.Warnings.Add($"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ComponentGetPrerequisitesFailed")}{prerequisites.Error}");
        }
        else
        {
            // Each failed prerequisite check adds one warning built from its item name, the
            // translated text and its fail reasons joined by spaces.
            foreach (var check in prerequisites.Data?.CheckResults?.Where(check => check.IsFailed) ?? [])
            {
                result.Warnings.Add($"{check.CheckItem}{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.PrerequisiteFailed")}{string.Join(" ", check.FailReasons ?? [])}".Trim());
            }
        }

        // The categories call may switch and save the account's category version. When it does,
        // the new version is reported as a warning whether or not the retried call succeeded.
        var (categoryResponse, versionChanged) = await CallWithCategoryVersionAsync(
            account,
            () => _httpClient.GetCategoriesAsync(account, null));
        if (versionChanged)
        {
            result.Warnings.Add($"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.CategoryVersionUpdated")}{account.CategoryVersion}");
        }

        if (!categoryResponse.IsSuccess)
        {
            result.Warnings.Add($"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.ComponentGetCategoriesFailed")}{categoryResponse.Error}");
        }

        // Token expiry is formatted with the invariant culture; when it is unknown, a translated
        // placeholder is used instead.
        var expiresText = account.RefreshTokenExpiresOnUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                            ?? Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.UnknownValue");

        // Any warnings raise the log level from Info to Warning and are appended to the message.
        await _logService.LogAsync(
            account,
            TikTokShopLogType.Connection,
            result.Warnings.Any() ? TikTokShopLogLevel.Warning : TikTokShopLogLevel.Info,
            $"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.AccountTestConnectionSuccess")}{account.ShopName} / {account.Region} / {expiresText}" +
            (result.Warnings.Any() ? $"{Configuration.TikTokShopLocalizationService.TranslationKey("TikTokShop.Msg.WarningsPrefix")}{string.Join(" ", result.Warnings)}" : string.Empty),
            shopsResponse.FormatDetails());

        return result;
    }
}
