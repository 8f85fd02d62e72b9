/*
 * Serves the plugin's settings page and its maintenance actions. The GET Configuration action
 * copies the stored TikTokShopMarketplaceSettings into a ConfigurationModel. The POST action
 * validates the model, saves it back and redirects to the GET action, so the page reloads from
 * storage. ClearCache, DownloadLogFile and ClearLogFile hand their work to the manager or the
 * logger, report the outcome as a notification and return to the same page. Every render goes
 * through ConfigurationViewAsync, which fills the display-only licence message and log file name,
 * and every action requires the manage-plugins permission.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// The plugin's configuration controller: global settings, cached data, debug log file and licence message.
/// </summary>
[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
public class TikTokShopController : BaseAdminController
{
    #region Fields

    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly TestDataPlugin _testDataPlugin;
    protected readonly TikTokShopManager _tikTokShopManager;
    protected readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public TikTokShopController(ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        TestDataPlugin testDataPlugin,
        TikTokShopManager tikTokShopManager,
        ZENDATRALogger zendatraLogger)
    {
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _testDataPlugin = testDataPlugin;
        _tikTokShopManager = tikTokShopManager;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Shows the configuration page with the licence message and the log file name.
    /// </summary>
    protected async Task<IActionResult> ConfigurationViewAsync(ConfigurationModel model)
    {
        // These two values are not posted back with the form, so they are set here on every
        // render, including a redisplay after failed validation.
        model.LicenseMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();
        model.LogFileName = _zendatraLogger.GetFileName();
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShop/Configuration.cshtml", model);
    }

    /// <summary>
    /// Shows a notification from a locale resource and returns to the configuration page.
    /// </summary>
    protected async Task<IActionResult> BackToConfigurationAsync(string resourceKey, string error = null)
    {
        // A null or empty error means success, so the text comes from the resource key; otherwise
        // the error text is shown as it is and the key is never read, which is why DownloadLogFile
        // can pass null.
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(resourceKey));
        else
            _notificationService.ErrorNotification(error);

        // Redirecting after the POST sends the browser to the GET action, which reloads the
        // settings from storage rather than showing the posted values.
        return RedirectToAction(nameof(Configuration));
    }

    #endregion

    #region Methods

    public async Task<IActionResult> Configuration()
    {
        var settings = await _settingService.LoadSettingAsync<TikTokShopMarketplaceSettings>();
        return await ConfigurationViewAsync(new ConfigurationModel
        {
            ShowDebugInfo = settings.showDebugInfo,
            LogRetentionDays = settings.LogRetentionDays,
            PiiRetentionDays = settings.PiiRetentionDays,
            MaxAttempts = settings.MaxAttempts,
            ListingsPerRun = settings.ListingsPerRun,
            PriceQuantityPerRun = settings.PriceQuantityPerRun
        });
    }

    [HttpPost]
    public async Task<IActionResult> Configuration(ConfigurationModel model)
    {
        // On a validation error (see ConfigurationValidator) nothing is saved and the posted model
        // is shown again, keeping the user's input and the field messages.
        if (!ModelState.IsValid)
            return await ConfigurationViewAsync(model);

        // Each model field is copied one to one onto the settings object, the reverse of the copy
        // in the GET action; a field added to one side must be added to the other as well.
        await _settingService.SaveSettingAsync(new TikTokShopMarketplaceSettings
        {
            showDebugInfo = model.ShowDebugInfo,
            LogRetentionDays = model.LogRetentionDays,
            PiiRetentionDays = model.PiiRetentionDays,
            MaxAttempts = model.MaxAttempts,
            ListingsPerRun = model.ListingsPerRun,
            PriceQuantityPerRun = model.PriceQuantityPerRun
        });

        return await BackToConfigurationAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Saved");
    }

    [HttpPost]
    public async Task<IActionResult> ClearCache()
    {
        await _tikTokShopManager.ClearCacheAsync();
        return await BackToConfigurationAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.CacheCleared");
    }

    [HttpPost]
    public async Task<IActionResult> DownloadLogFile()
    {
        // The logger returns the file bytes, or null bytes together with an optional error text.
        var (fileBytes, error) = await _zendatraLogger.ReadAllBytesAsync();
        // When bytes are present the log is downloaded as plain text under the logger's own file
        // name.
        if (fileBytes != null)
            return File(fileBytes, "text/plain", _zendatraLogger.GetFileName());

        // With no bytes, an error text produces an error notification; with no bytes and no error,
        // control falls through to the warning that the log file is empty.
        if (!string.IsNullOrEmpty(error))
            return await BackToConfigurationAsync(null, error);

        _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.LogFileEmpty"));
        return RedirectToAction(nameof(Configuration));
    }

    [HttpPost]
    public async Task<IActionResult> ClearLogFile()
    {
        // ClearLogFileAsync returns an error text or an empty value; passing it as the error
        // argument turns an empty result into the 'cleared' success message and any text into an
        // error notification.
        return await BackToConfigurationAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.LogFileCleared", await _zendatraLogger.ClearLogFileAsync());
    }

    #endregion
}
