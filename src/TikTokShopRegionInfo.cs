/*
 * Immutable region record that derives a label and price precision, and builds escaped product and
 * order links.
 */
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Marketplace.TikTokShop;

public record TikTokShopRegionInfo(string Code, string CountryName, string CurrencyCode, string Locale, string CategoryVersion, TikTokShopShipFlow ShipFlow, string SellerCenterHost, decimal MinPrice, decimal MaxPrice)
{
    public bool IsFullySupported { get; init; } = true;

    public string DisplayName => $"{CountryName} ({Code})";
    /// <summary>
    /// IDR, JPY and VND use whole units; every other currency uses two decimals.
    /// </summary>
    public int PriceDecimals => CurrencyCode switch
    {
        "IDR" or "JPY" or "VND" => 0,
        _ => 2
    };

    public string GetProductUrl(string productId) => $"https://shop.tiktok.com/view/product/{Uri.EscapeDataString(productId ?? string.Empty)}";
    /// <summary>
    /// Returns null when no back-office host is set; a null id is escaped as empty.
    /// </summary>
    public string? GetSellerCenterOrderUrl(string orderId) => !string.IsNullOrEmpty(SellerCenterHost) ? $"https://{SellerCenterHost}/order/detail?order_no={Uri.EscapeDataString(orderId ?? string.Empty)}" : null;
}
