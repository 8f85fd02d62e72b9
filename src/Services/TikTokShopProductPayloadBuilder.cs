namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents helpers for the identifiers sent to TikTok Shop
/// </summary>
public static class TikTokShopProductPayloadBuilder
{
    /// <summary>
    /// Checks whether a shop is the selected one, by its identifier or its cipher
    /// </summary>
    /// <param name="shopId">Shop identifier</param>
    /// <param name="shopCipher">Shop cipher</param>
    /// <param name="selectedShopId">Selected shop identifier or cipher</param>
    /// <returns>True when they match</returns>
    public static bool IdentifiersMatch(string shopId, string shopCipher, string selectedShopId)
    {
        if (string.IsNullOrWhiteSpace(selectedShopId))
            return false;

        selectedShopId = selectedShopId.Trim();
        return string.Equals(shopId?.Trim(), selectedShopId, StringComparison.InvariantCulture)
            || string.Equals(shopCipher?.Trim(), selectedShopId, StringComparison.InvariantCulture);
    }
}
