/*
 * Holds the editable plugin settings, which the configuration controller copies to and from the
 * stored settings and ConfigurationValidator checks, plus two display-only values. The controller
 * fills LicenseMessage and LogFileName on every render and never saves them back to the settings.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Represents the plugin's configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Properties

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ShowDebugInfo")]
    public bool ShowDebugInfo { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ListingsPerRun")]
    public int ListingsPerRun { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PriceQuantityPerRun")]
    public int PriceQuantityPerRun { get; set; }

    public string LicenseMessage { get; set; }

    public string LogFileName { get; set; }

    #endregion
}
