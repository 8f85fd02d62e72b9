/*
 * Holds one log entry as shown in the admin area. Numeric ids for type, level, order and product
 * are kept next to readable text for the same items, so a grid can show names while still linking
 * or filtering by id.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

public record LogModel : BaseNopEntityModel
{
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Account")]
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// The id keeps the raw value and LogType holds its display text. Nothing in this record keeps
    /// the two in step.
    /// </summary>
    public int LogTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.LogType")]
    public string LogType { get; set; }

    /// <summary>
    /// Same pairing as LogTypeId: the raw level value here, the readable label in LogLevel.
    /// </summary>
    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.LogLevel")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Display text for OrderId. Unlike OrderId, it has no resource display name attribute.
    /// </summary>
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.ProductId")]
    public int ProductId { get; set; }

    /// <summary>
    /// Display text for ProductId. Like CustomOrderNumber, it has no resource display name
    /// attribute.
    /// </summary>
    public string ProductName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.Details")]
    public string Details { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }
}
