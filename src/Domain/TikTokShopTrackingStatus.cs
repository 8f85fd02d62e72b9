namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the tracking upload state of a TikTok Shop order
/// </summary>
public enum TikTokShopTrackingStatus
{
    None = 1,
    NotRequired = 2,
    NotReady = 3,
    Pending = 4,
    Waiting = 5,
    Sent = Shipped,
    Shipped = 7,
    Synced = 8,
    Failed = 9,
    Abandoned = 10
}
