/*
 * Shows the plugin's log screen. List fills the account, log type and log level drop-downs and
 * puts a page of rows into ViewBag.Logs. PrepareLogListModelAsync builds that page: it converts
 * the filter dates from the user's time zone to UTC and searches the log service. It then turns
 * each row into a LogModel with localized enum names, the account name and a creation time in the
 * user's zone.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// The plugin's log screen.
/// </summary>
[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
public class TikTokShopLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopLogService _logService;

    #endregion

    #region Ctor

    public TikTokShopLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        TikTokShopAccountService accountService,
        TikTokShopLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
        _logService = logService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prepares the page of log rows the search model asks for.
    /// </summary>
    protected async Task<LogListModel> PrepareLogListModelAsync(LogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // The To date gets one day added after conversion, so the whole chosen day is included.
        // Empty order and product filters become 0, and Page - 1 turns the grid's 1-based page
        // into the service's 0-based index. A page size of 0 or less asks for every row on one
        // page.
        var logs = await _logService.SearchLogsAsync(
            searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null,
            searchModel.AccountId, searchModel.LogTypeId, searchModel.LogLevelId, searchModel.OrderId ?? 0, searchModel.ProductId ?? 0,
            searchModel.SearchText, searchModel.Page - 1, searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);
        // Account names are mapped by id once; a row whose account is not found gets a null name.
        var accounts = (await _accountService.GetAllAccountsAsync()).ToDictionary(account => account.Id, account => account.Name);

        return await new LogListModel().PrepareToGridAsync(searchModel, logs, () => logs.SelectAwait(async log => new LogModel
        {
            Id = log.Id,
            AccountName = accounts.GetValueOrDefault(log.AccountId),
            LogTypeId = log.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(log.LogType),
            LogLevelId = log.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
            OrderId = log.OrderId,
            ProductId = log.ProductId,
            Sku = log.Sku,
            Message = log.Message,
            Details = log.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
        }));
    }

    #endregion

    #region Methods

    public async Task<IActionResult> List(LogSearchModel searchModel)
    {
        // A first request carries no grid length, so the default page size is applied before
        // searching.
        if (searchModel.Length <= 0)
            searchModel.SetGridPageSize();

        foreach (var account in await _accountService.GetAllAccountsAsync())
            searchModel.AvailableAccounts.Add(new SelectListItem(account.Name, account.Id.ToString()));
        // General and Information only select the enum types, and false leaves no item
        // preselected.
        searchModel.AvailableLogTypes = (await TikTokShopLogType.General.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableLogLevels = (await TikTokShopLogLevel.Information.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        // The rows go into ViewBag beside the search model, which is the view's own model.
        ViewBag.Logs = await PrepareLogListModelAsync(searchModel);
        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopLog/List.cshtml", searchModel);
    }

    #endregion
}
