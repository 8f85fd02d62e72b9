/*
 * Lists the pictures uploaded for one TikTok Shop account, with a drop-down of all accounts for
 * switching between them; the action requires the manage-plugins permission.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Controllers;

/// <summary>
/// The screen of the pictures uploaded to TikTok Shop.
/// </summary>
[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
public class TikTokShopImageController : BaseAdminController
{
    #region Fields

    protected readonly TikTokShopAccountService _accountService;
    protected readonly TikTokShopListingService _listingService;

    #endregion

    #region Ctor

    public TikTokShopImageController(TikTokShopAccountService accountService,
        TikTokShopListingService listingService)
    {
        _accountService = accountService;
        _listingService = listingService;
    }

    #endregion

    #region Methods

    public async Task<IActionResult> List(int accountId = 0)
    {
        var accounts = await _accountService.GetAllAccountsAsync();
        // A missing or non-positive id falls back to the first account returned, or to 0 when
        // there are none; for example, List() with accounts 3 and 7 in that order shows account
        // 3's images.
        accountId = accountId > 0 ? accountId : accounts.FirstOrDefault()?.Id ?? 0;
        // The chosen id is passed as the selected value, so the drop-down shows the account whose
        // images are listed.
        ViewBag.Accounts = new SelectList(accounts, nameof(TikTokShopAccount.Id), nameof(TikTokShopAccount.Name), accountId);

        return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/TikTokShopImage/List.cshtml", await _listingService.GetImagesAsync(accountId));
    }

    #endregion
}
