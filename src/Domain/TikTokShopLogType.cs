namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the kind of work a log row is about
/// </summary>
public enum TikTokShopLogType
{
    General = 1,
    Api = 2,
    Authentication = 3,
    AuthorizationStart = 4,
    Connection = 5,
    Catalog = 6,
    Category = 7,
    Listing = 8,
    PriceQuantity = 9,
    Import = 10,
    OrderImport = 11,
    HandleOders = 12,
    Shipment = 13,
    Tracking = 14,
    Cancel = 15,
    Cancellation = 16,
    Security = 17
}
