namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents the product field sent as the seller SKU
/// </summary>
public enum ProductKey
{
    Sku = 1,
    Gtin = 2,
    ManufacturerPartNumber = 3,
    Id = 4
}
