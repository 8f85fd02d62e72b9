namespace MelveVo.Plugin.Marketplace.TikTokShop;

/// <summary>
/// Represents the fulfilment flow a region uses to send tracking
/// </summary>
public enum TikTokShopShipFlow
{
    /// <summary>
    /// Marks the order's line items as shipped with the tracking number
    /// </summary>
    MarkPackageAsShipped = 1,

    /// <summary>
    /// Ships the package with the seller's own carrier (self shipment)
    /// </summary>
    ShipPackage = 2
}
