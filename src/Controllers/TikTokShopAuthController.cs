/*
 * Handles the browser's return from the TikTok Shop OAuth consent step and reports each outcome as
 * admin notifications. The state value finds the pending account. A missing code records a
 * decline. Otherwise the manager exchanges the code and then runs a connection test. Every path
 * ends on the account's edit page, except an unmatched state, which goes back to the account list.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Controllers;

public class TikTokShopAuthController : BasePluginController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly TikTokShopManager _tikTokShopManager;

    public TikTokShopAuthController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        TikTokShopManager tikTokShopManager)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _tikTokShopManager = tikTokShopManager;
    }

    [HttpGet]
    public async Task<IActionResult> Callback(string code, string state, string error)
    {
        // The state parameter is the only link between this callback and a stored account, so an
        // absent or unknown state gives null here.
        var account = await _tikTokShopManager.GetAccountByOAuthStateAsync(state);

        if (account == null)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Error"));

            return Redirect(Url.Content("~/Admin/TikTokShopAccount/List"));
        }

        var editUrl = Url.Content($"~/Admin/TikTokShopAccount/Edit/{account.Id}");

        // A code that arrives as the literal text "null" (any case, surrounding whitespace
        // ignored) is treated like an empty one. The error parameter is passed on so the decline
        // can be recorded.
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code.Trim(), "null", StringComparison.InvariantCultureIgnoreCase))
        {
            await _tikTokShopManager.DeclineAuthorizationAsync(account, error);

            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Declined"));

            return Redirect(editUrl);
        }

        var result = await _tikTokShopManager.CompleteAuthorizationAsync(account, code);

        // A failed exchange returns here, so ConnectAsync runs only when the exchange reported no
        // error.
        if (!string.IsNullOrEmpty(result.Error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Failed"), result.Error));

            return Redirect(editUrl);
        }

        foreach (var warn in result.Warnings)
        {
            _notificationService.WarningNotification(warn);
        }

        // The test result supplies the shop name, region and refresh-token expiry shown in the
        // success message.
        var test = await _tikTokShopManager.ConnectAsync(account);

        if (!string.IsNullOrEmpty(test.Error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.TestFailed"), test.Error));

            return Redirect(editUrl);
        }

        // The expiry is converted from UTC to the admin's time zone and reduced to a short date. A
        // missing expiry shows "-".
        var validUntil = test.RefreshTokenExpiresOnUtc.HasValue
            ? (await _dateTimeHelper.ConvertToUserTimeAsync(test.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc)).ToShortDateString()
            : "-";

        _notificationService.SuccessNotification(string.Format(
            await _localizationService.GetResourceAsync("Admin.ZENDATRA.Plugin.Marketplace.TikTokShop.Authorization.Success"), test.ShopName, test.Region, validUntil));

        // Test warnings appear after the success message, while exchange warnings appeared before
        // the test.
        foreach (var warn in test.Warnings)
        {
            _notificationService.WarningNotification(warn);
        }

        return Redirect(editUrl);
    }
}
