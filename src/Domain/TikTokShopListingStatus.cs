namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the state of a listing
/// </summary>
public enum TikTokShopListingStatus
{
    Pending = 1,
    Submitted = 2,
    Active = 3,
    Inactive = 4,
    Error = 5,
    Abandoned = 6,
    Skipped = 7,
    Removed = 8
}
