/*
 * Holds the uppercase TikTok Shop order status codes as constants, so the five values are written
 * in one place.
 */
namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents TikTok Shop order statuses
/// </summary>
public static class TikTokShopStatuses
{
    public const string Cancelled = "CANCELLED";
    public const string Completed = "COMPLETED";
    public const string Delivered = "DELIVERED";
    public const string InTransit = "IN_TRANSIT";
    public const string Shipped = "SHIPPED";
}
