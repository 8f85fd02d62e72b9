namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents the name the plugin writes its messages under
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the name that prefixes the plugin's warnings and names its debug log file
    /// </summary>
    public static string SystemName => TikTokShopDefaults.SystemName;
}
