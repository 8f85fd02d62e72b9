/*
 * Defines the admin filter form for searching the plugin's log entries, and the paged result sent
 * back to the grid. LogSearchModel carries a date range, account, log type, level, order, product
 * and free-text criteria, with each select-id property paired with its list of dropdown options.
 * Paging fields come from BaseSearchModel. LogListModel wraps the matching LogModel rows as one
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;


public record LogSearchModel : BaseSearchModel
{
    /// <summary>
    /// Starts all three option lists empty, so the dropdowns can render before callers add items.
    /// </summary>
    public LogSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableLogTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Non-nullable, so it is 0 when no value is posted, as are LogTypeId and LogLevelId.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.LogType")]
    public int LogTypeId { get; set; }
    public IList<SelectListItem> AvailableLogTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Nullable with the Int32Nullable editor, so a blank field leaves this filter null instead of
    /// 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.ProductId")]
    [UIHint("Int32Nullable")]
    public int? ProductId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Search.SearchText")]
    public string? SearchText { get; set; }
}


public record LogListModel : BasePagedListModel<LogModel>;
