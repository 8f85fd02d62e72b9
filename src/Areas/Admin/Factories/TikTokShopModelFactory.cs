/*
 * Turns marketplace account, listing and run-result records into display values for the admin
 * views: select list items, a label plus badge style for an account's authorization state, a ready
 * ListingModel, and a message plus success flag. Localized text is read from resource keys under
 * the plugin's localization prefix. Stored UTC timestamps are converted to the user's time zone
 * through the date-time helper. The factory keeps no state beyond its three injected services, so
 * its methods can be called in any order.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories
{
    /// <summary>
    /// Prepares models for the plugin's admin views. Keeps presentation-layer transformation
    /// (account select lists, connection state, localized strings, date conversions)
    /// out of the controller per nopCommerce plugin conventions.
    /// </summary>
    public class TikTokShopModelFactory
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly ILocalizationService _localizationService;
        protected readonly TikTokShopAccountService _accountService;

        #endregion

        #region Ctor

        public TikTokShopModelFactory(IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            TikTokShopAccountService accountService)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _accountService = accountService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the select list of marketplace accounts. Inactive accounts are kept in the
        /// list (so a disabled account stays selectable) but only selected when they are the
        /// one currently configured. Returns the id whose value should be preselected.
        /// </summary>
        public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
        {
            // Materialized once so the Any check, both FirstOrDefault fallbacks and the loop all
            // work on the same list without enumerating the service result again.
            var accounts = (await _accountService.GetAllAccountsAsync()).ToList();
            // When the requested id matches no account (for example 0, or a deleted account), it
            // falls back to the first active account, then to the first account of any state, and
            // finally to 0 for an empty list. Example: accounts 3 (inactive) and 5 (active) with
            // accountId 9 resolve to 5.
            if (!accounts.Any(account => account.Id == accountId))
                accountId = accounts.FirstOrDefault(account => account.Active)?.Id ?? accounts.FirstOrDefault()?.Id ?? 0;

            // Looked up once before the loop and appended to every inactive account's label.
            var inactiveLabel = await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.Inactive");
            foreach (var account in accounts)
            {
                var text = GetAccountDisplayName(account);
                if (!account.Active)
                    text = $"{text} {inactiveLabel}";

                // Items are appended to the caller's list without clearing it. An item is marked
                // selected only when its id equals the resolved id, not the id that was passed in.
                items.Add(new SelectListItem(text, account.Id.ToString(), account.Id == accountId));
            }

            // Callers should use this resolved id rather than their original argument, since it
            // may have been replaced by the fallback.
            return accountId;
        }

        /// <summary>
        /// Label shown for an account: the developer App display name plus the shop's name
        /// and region once the account has been authorized.
        /// </summary>
        public static string GetAccountDisplayName(TikTokShopAccount account)
        {
            // Before authorization both shop fields are empty, so only the App name is shown.
            if (string.IsNullOrEmpty(account.ShopName) && string.IsNullOrEmpty(account.Region))
                return account.Name;

            // Empty parts are dropped before joining. Example: Name "App", ShopName "Shop", Region
            // "" gives "App - Shop", and with Region "GB" it gives "App - Shop / GB".
            return $"{account.Name} - {string.Join(" / ", new[] { account.ShopName, account.Region }.Where(part => !string.IsNullOrEmpty(part)))}";
        }

        /// <summary>
        /// Returns the label and CSS class describing an account's authorization state:
        /// <br />- no refresh token: not authorized
        ///         <br />- refresh token past expiry: authorization expired
        ///         <br />- missing access token or shop details: incomplete
        ///         <br />- otherwise: connected, with the refresh token expiration date.
        /// </summary>
        public virtual async Task<(string text, string style)> GetConnectionStateAsync(TikTokShopAccount account)
        {
            // The checks run in a fixed order. Swapping them would change which state is reported,
            // because an expired refresh token is reported even when an access token is still
            // stored.
            if (string.IsNullOrWhiteSpace(account.RefreshToken))
                return (await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.Disconnected"), TikTokShopDefaults.BadgeStyles.Warning);

            // An expiry exactly equal to the current time counts as expired. A null expiry skips
            // this check and is handled further down.
            if (account.RefreshTokenExpiresOnUtc.HasValue && account.RefreshTokenExpiresOnUtc.Value <= DateTime.UtcNow)
            {
                var expiredOn = await _dateTimeHelper.ConvertToUserTimeAsync(account.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc);
                return (string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.RefreshExpired"), expiredOn.ToShortDateString()), TikTokShopDefaults.BadgeStyles.Warning);
            }

            if (string.IsNullOrWhiteSpace(account.AccessToken))
                return (await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.TokenMissing"), TikTokShopDefaults.BadgeStyles.Warning);

            // Only the shop cipher is required here. ShopName and Region are not checked, so the
            // label built next can contain empty parts, such as " ()".
            if (string.IsNullOrWhiteSpace(account.ShopCipher))
                return (await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.Incomplete"), TikTokShopDefaults.BadgeStyles.Warning);

            var label = $"{account.ShopName} ({account.Region})";

            // Without a stored expiry the account is shown as connected with no date, using the
            // success style.
            if (!account.RefreshTokenExpiresOnUtc.HasValue)
                return (string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.ConnectedNoExpiry"), label), TikTokShopDefaults.BadgeStyles.Success);

            var expiresOn = await _dateTimeHelper.ConvertToUserTimeAsync(account.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc);
            // The comparison uses UTC, while only the displayed date is converted. Example: with a
            // RefreshTokenWarningDays setting of 7, an expiry 3 days away gets the warning style
            // and one 10 days away gets success.
            var style = account.RefreshTokenExpiresOnUtc.Value < DateTime.UtcNow.AddDays(TikTokShopDefaults.RefreshTokenWarningDays) ? TikTokShopDefaults.BadgeStyles.Warning : TikTokShopDefaults.BadgeStyles.Success;

            return (string.Format(await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Account.ConnectedStatus"), label, expiresOn.ToShortDateString()), style);
        }

        /// <summary>
        /// Builds a listing model with all localized and formatted values,
        /// ready for the view.
        /// </summary>
        public virtual async Task<ListingModel> PrepareListingModelAsync(TikTokShopListing listing, Nop.Core.Domain.Catalog.Product product, TikTokShopRegionInfo region)
        {
            // IsParent takes precedence over CombinationId, and the result picks the
            // Listing.Type.* resource key suffix. Example: a non-parent with CombinationId 0
            // becomes "Simple".
            var type = listing.IsParent
                ? "Product"
                : listing.CombinationId > 0
                    ? "Combination"
                    : "Simple";

            // A missing product falls back to "#" plus the product id. The product URL is built
            // only when both a TikTok product id and a region exist. Without a region, prices use
            // 2 decimals and Trim removes the trailing space left by the null currency code.
            // NextAttemptOn is filled only for listings in Error status, and every other date is
            // converted from UTC only when it is present.
            var model = new ListingModel
            {
                Id = listing.Id,
                AccountId = listing.AccountId,
                ProductId = listing.ProductId,
                ProductName = product?.Name ?? $"#{listing.ProductId}",
                CombinationId = listing.CombinationId,
                IsParent = listing.IsParent,
                Type = await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Listing.Type.{type}"),
                Sku = listing.Sku,
                TikTokProductId = listing.TikTokProductId,
                TikTokProductUrl = string.IsNullOrEmpty(listing.TikTokProductId) || region == null ? null : region.GetProductUrl(listing.TikTokProductId),
                TikTokSkuId = listing.TikTokSkuId,
                CategoryId = listing.CategoryId,
                CategoryOverride = listing.CategoryOverride,
                StatusId = listing.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(listing.Status),
                TikTokStatus = listing.TikTokStatus,
                AuditStatus = listing.AuditStatus,
                LastPrice = listing.LastPrice.HasValue
                    ? $"{TikTokShopListingBuilder.FormatPrice(listing.LastPrice.Value, region?.PriceDecimals ?? 2)} {region?.CurrencyCode}".Trim()
                    : null,
                LastQuantity = listing.LastQuantity,
                LastError = listing.LastError,
                LastIssues = listing.LastIssues,
                Attempts = listing.Attempts,
                NextAttemptOn = listing.NextAttemptOnUtc.HasValue && listing.Status == TikTokShopListingStatus.Error
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                    : null,
                SubmittedOn = listing.SubmittedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.SubmittedOnUtc.Value, DateTimeKind.Utc)
                    : null,
                LastStatusCheck = listing.LastStatusCheckUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.LastStatusCheckUtc.Value, DateTimeKind.Utc)
                    : null,
                UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(listing.UpdatedOnUtc, DateTimeKind.Utc)
            };

            return model;
        }

        /// <summary>
        /// Formats a sync/publish run result into a message (localized) and a flag
        /// indicating whether the run was successful.
        /// </summary>
        public virtual async Task<(string message, bool success)> FormatRunResultAsync(TikTokShopRunResult result, string resourceName)
        {
            // A busy run returns at once with the Sync.Busy text and success false, so none of the
            // counters are formatted.
            if (result.IsBusy)
                return (await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Sync.Busy"), false);

            // The resource string receives Processed, Succeeded, Failed and Skipped as format
            // arguments {0} to {3}, in that order.
            var message = string.Format(await _localizationService.GetResourceAsync(resourceName),
                result.Processed, result.Succeeded, result.Failed, result.Skipped);

            // Each error goes on its own line below the summary.
            if (result.Errors.Any())
                message += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

            // The rate-limit notice is added after any errors, so it forms the last line of the
            // message.
            if (result.RateLimited)
                message += $"{Environment.NewLine}{await _localizationService.GetResourceAsync($"{TikTokShopDefaults.LocalizationPrefix}Sync.StoppedByRateLimit")}";

            // Skipped items do not count against success. Example: Processed 10, Succeeded 8,
            // Skipped 2, Failed 0, no errors and no rate limit give true, while a single error
            // string alone gives false.
            return (message, result.Failed == 0 && !result.Errors.Any() && !result.RateLimited);
        }

        #endregion
    }
}
