namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the level of a log row
/// </summary>
public enum TikTokShopLogLevel
{
    Information = 1,
    Info = Information,
    Success = 2,
    Warning = 3,
    Warn = Warning,
    Error = 4
}
