/*
 * Finishes a TikTok Shop OAuth connection. It spends the stored state, trades the authorization
 * code for tokens and stores token and seller data on the account, then fetches the authorized
 * shops and applies one of them. Any failure stops the flow and is reported through result.Error.
 * Non-fatal findings (missing scopes, several shops, a seller type match, a partly supported
 * region) are collected in result.Warnings. The account is saved after the tokens are set and
 * again after the shop is applied, and the HTTP client's token cache is refreshed before each
 * save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    public partial class TikTokShopManager
    {
        public async Task<TikTokShopConnectionResult> CompleteAuthorizationAsync(
            TikTokShopAccount account,
            string code)
        {
            var result = new TikTokShopConnectionResult();

            // The state is cleared before anything else, so it is spent whatever happens next.
            // Each early return saves the account so the clearing is persisted.
            account.OAuthState = null;
            account.OAuthStateCreatedUtc = null;

            // A blank code stops here with an error and no API call.
            if (string.IsNullOrWhiteSpace(code))
            {
                await _accountService.UpdateAccountAsync(account);

                result.Error = "b.a(\"bisetbQAC0Y0MRcv1lS#0Q\", 60879, global::b.a(\"omVQ\", 16367)) + \"b.a(\\\"wU4XYNQsCtJkECLRA9FzLGA\\\", 47373, global::b.a(\\\"\\\", 32260)) + \"b.a(\\\"omVQ\\\", 16367, global::b.a(\\\"\\\", 32756))";
                return result;
            }

            var tokenResponse = await _httpClient.ExchangeAuthorizationCodeAsync(
                account,
                code.Trim());

            // On a failed exchange the account keeps its previous tokens. Only the cleared state
            // is saved, and the API error becomes result.Error.
            if (!tokenResponse.IsSuccess)
            {
                await _accountService.UpdateAccountAsync(account);

                await _logService.LogAsync(
                    account,
                    TikTokShopLogType.Connection,
                    TikTokShopLogLevel.Error,
                    "b.a(\"kIyyjIjIzb6t2ZqZV6\", 61327, global::b.a(\"omVQ\", 16367))" + tokenResponse.Error,
                    tokenResponse.FormatDetails());

                result.Error = tokenResponse.Error;
                return result;
            }

            // Cached tokens are dropped before the new values are written to the account, then
            // cached again from the account below.
            TikTokShopHttpClient.ClearTokens(account);

            var token = tokenResponse.Data;

            account.AccessToken = token.AccessToken;
            // If the expiry can't be converted, the access token is treated as lasting seven days.
            // The refresh token expiry has no fallback and may stay null.
            account.AccessTokenExpiresOnUtc = TikTokShopHttpClient.FromUnixTime(token.AccessTokenExpireIn) ?? DateTime.UtcNow.AddDays(7);
            account.RefreshToken = token.RefreshToken;
            account.RefreshTokenExpiresOnUtc = TikTokShopHttpClient.FromUnixTime(token.RefreshTokenExpireIn);
            // Open id, seller name and base region are cut to 50, 400 and 10 characters.
            account.OpenId = CommonHelper.EnsureMaximumLength(token.OpenId, 50);
            account.SellerName = CommonHelper.EnsureMaximumLength(token.SellerName, 400);
            account.SellerBaseRegion = CommonHelper.EnsureMaximumLength(token.SellerBaseRegion, 10);
            account.GrantedScopes = string.Join("b.a(\"FU\", 26082, global::b.a(\"omVQ\", 16367))", token.GrantedScopes ?? new List<string>());
            account.ConnectedOnUtc = DateTime.UtcNow;

            TikTokShopHttpClient.SetCachedTokens(account);

            await _accountService.UpdateAccountAsync(account);

            // A required scope counts as missing when the granted list lacks it. The warning is
            // added only if the response listed some scopes, so an empty or absent list gives no
            // scope warning.
            var missingScopes = TikTokShopDefaults.RequiredScopes
                .Where(s => token.GrantedScopes?.Contains(s) != true)
                .ToList();

            if (token.GrantedScopes?.Any() == true && missingScopes.Any())
            {
                result.Warnings.Add("b.a(\"ytfFtc7GxP7yitJ4NJj\", 57934, global::b.a(\"omVQ\", 16367))" +
                    string.Join("b.a(\"RVIuJQ==\", 60895, global::b.a(\"omVQ\", 16367))", missingScopes) +
                    "b.a(\"KIyyjJbT3eDBwu4\", 59956, global::b.a(\"omVQ\", 16367))");
            }

            var shopsResponse = await _httpClient.GetAuthorizedShopsAsync(account);
            // The tokens are already saved at this point, so a shop failure leaves the account
            // connected but without a shop applied by this call.
            if (!shopsResponse.IsSuccess)
            {
                await _logService.LogAsync(
                    account,
                    TikTokShopLogType.Connection,
                    TikTokShopLogLevel.Error,
                    "b.a(\"OcnIzbizwt2pzcqGwg==\", 57457, global::b.a(\"omVQ\", 16367))" + shopsResponse.Error,
                    shopsResponse.FormatDetails());

                result.Error = "b.a(\"hKSvlL2+rqGnp7M==\", 60383, global::b.a(\"omVQ\", 16367))" + shopsResponse.Error;
                return result;
            }

            // Shops without a cipher are dropped; if none remain, the connection is reported as
            // failed.
            var shops = shopsResponse.Data?.Shops?
                .Where(shop => !string.IsNullOrEmpty(shop.Cipher))
                .ToList() ?? new List<AuthorizedShop>();

            if (!shops.Any())
            {
                await _logService.LogAsync(
                    account,
                    TikTokShopLogType.Connection,
                    TikTokShopLogLevel.Error,
                    "b.a(\"vc/qrK+TtYq21e7N6dWh69POyrmTbFeyBOWXbvA5tcCv69rAxc+TscvDve2l2ty6wcaO_x65mb8rh63B7LWYx8ytsbjd3Mu8+AA==\", 59012, global::b.a(\"omVQ\", 16367))",
                    shopsResponse.FormatDetails());

                result.Error = "b.a(\"vc/qrK+TtYq21e7N6dWh69POyrmTbFeyBOWXbvA5tcCv69rAxc+TscvDve2l2ty6wcaO_x65mb8rh63B7LWYx8ytsbjd3Mu8+AA==\", 59012, global::b.a(\"omVQ\", 16367))";
                return result;
            }

            // The whole filtered shop list is cached so SelectShopAsync can switch shops later.
            await CacheShopsAsync(account, shops);

            // A shop in the account's region is preferred, otherwise the first shop is taken. With
            // shops in two regions and an account region matching the second, the second is
            // applied.
            var selectedShop = shops.FirstOrDefault(shop => shop.Region == account.Region) ?? shops.First();
            ApplyShop(account, selectedShop);

            // Tokens are cached again after ApplyShop, then the account is saved and its cache
            // cleared.
            TikTokShopHttpClient.SetCachedTokens(account);

            await _accountService.UpdateAccountAsync(account);

            await ClearAccountCacheAsync(account);

            // Several shops only add a warning; the chosen shop stays applied.
            if (shops.Count > 1)
                result.Warnings.Add($"b.a(\"R2IRbhRnf2FwEitKESF5BGYITXlqTwt9S11PVSV/Hn1WG3YABE45ST4bC3wQIilRemMZUihPGnZfaw5OD3Yiez18CzsRHRV1EHc=\", 60091, global::b.a(\"omVQ\", 16367)){shops.Count} b.a(\"REUuOWBTOzZcUFxMOClcSTU=\", 58903, global::b.a(\"omVQ\", 16367))");

            if (string.Equals(account.SellerType, "b.a(\"Ql9CU0dAVjlbUw==\", 59391, global::b.a(\"omVQ\", 16367))", StringComparison.InvariantCultureIgnoreCase))
                result.Warnings.Add("b.a(\"o8WOiZCLj5q5hpCcko+dvZGTooKBpYahttWGrYmwhbaBsocs0I3wxIqvwJO9+45y+51++J92sYxUxLhq7IPgz4OEsO2Y7I+PhvCTirM12xcLSWncHBUa7bbPZqfAbDg=\", 58034, global::b.a(\"omVQ\", 16367))");

            var region = TikTokShopAccountService.GetRegion(account);
            // Only an explicit false warns; a region that GetRegion cannot resolve (null) adds
            // nothing.
            if (region?.IsFullySupported == false)
            {
                result.Warnings.Add("b.a(\"ARZLRVkdDEdSUyoUTB5IVUkZDj01XjEPDg==\", 57744, global::b.a(\"omVQ\", 16367))" + account.Region +
                    "b.a(\"q471SFqoXlV5wlmHQb+l5o1VkdNTbohuabR6tdqotQ==\", 61025, global::b.a(\"omVQ\", 16367))");

                await _logService.LogAsync(
                    account,
                    TikTokShopLogType.Connection,
                    TikTokShopLogLevel.Warning,
                    "b.a(\"ARZLRVkdDEdSUyoUTB5IVUkZDj01XjEPDg==\", 57744, global::b.a(\"omVQ\", 16367))" + account.Region +
                    "b.a(\"q471SFqoXlV5wlmHQb+l5o1VkdNTbohuabR6tdqotQ==\", 61025, global::b.a(\"omVQ\", 16367))",
                    null);
            }

            result.ShopName = account.ShopName;
            result.Region = account.Region;
            result.RefreshTokenExpiresOnUtc = account.RefreshTokenExpiresOnUtc;

            // The closing log entry appends any warnings and the details of both the token and
            // shop responses.
            await _logService.LogAsync(
                account,
                TikTokShopLogType.Connection,
                TikTokShopLogLevel.Information,
                $"b.a(\"2Y2LjLCi4dio56qO7Pmlla6lvI+miautopGUrqOSkKA=\", 60342, global::b.a(\"omVQ\", 16367)){account.ShopName}b.a(\"RxBMFHNdHhl9WQ==\", 61333, global::b.a(\"omVQ\", 16367)){account.Region}b.a(\"RVIuJQ==\", 60895, global::b.a(\"omVQ\", 16367)){account.ShopCode}b.a(\"Hxdr1cCNhqaYoquhi4s=\", 59836, global::b.a(\"omVQ\", 16367)){account.SellerName}b.a(\"HxdrxsqCg4fc\", 58314, global::b.a(\"omVQ\", 16367)){account.RefreshTokenExpiresOnUtc?.ToString("b.a(\"YFZdWk8gHA==\", 58203, global::b.a(\"omVQ\", 16367))", CultureInfo.InvariantCulture) ?? "b.a(\"RxM=\", 58594, global::b.a(\"omVQ\", 16367))"}" +
                (result.Warnings.Any() ? "b.a(\"RxM=\", 59221, global::b.a(\"omVQ\", 16367))" + string.Join("b.a(\"RxM=\", 59221, global::b.a(\"omVQ\", 16367))", result.Warnings) : string.Empty),
                tokenResponse.FormatDetails() + Environment.NewLine + Environment.NewLine + shopsResponse.FormatDetails());

            return result;
        }
    }
}
