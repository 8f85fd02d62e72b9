using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents the plugin's global settings
/// </summary>
public class TikTokShopMarketplaceSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether the debug log file is written
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the number of days the plugin's log rows are kept
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of days the buyers' personal data of imported orders is kept
    /// </summary>
    public int PiiRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of attempts after which a listing or tracking upload is abandoned
    /// </summary>
    public int MaxAttempts { get; set; }

    /// <summary>
    /// Gets or sets the number of listings uploaded per account and run
    /// </summary>
    public int ListingsPerRun { get; set; }

    /// <summary>
    /// Gets or sets the number of listings whose price and quantity are sent per account and run
    /// </summary>
    public int PriceQuantityPerRun { get; set; }
}
