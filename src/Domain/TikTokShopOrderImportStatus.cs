namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the import state of a TikTok Shop order
/// </summary>
public enum TikTokShopOrderImportStatus
{
    Imported = 1,
    Skipped = 2,
    Blocked = 3,
    Failed = 4
}
