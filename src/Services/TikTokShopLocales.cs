namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents the keys of the plugin's connection messages and their localizer
/// </summary>
public static class TikTokShopLocales
{
    public const string A2AuthorizationDeclined = nameof(A2AuthorizationDeclined);
    public const string A6Disconnected = nameof(A6Disconnected);
    public const string A7Reason = nameof(A7Reason);
    public const string A36SelectedShopNotFound = nameof(A36SelectedShopNotFound);
    public const string A36ShopSelectionRequired = nameof(A36ShopSelectionRequired);
    public const string A75WarehousesLoaded = nameof(A75WarehousesLoaded);
    public const string A86DeliveryOptionsUnavailable = nameof(A86DeliveryOptionsUnavailable);
    public const string A87WarehousesFetchFailed = nameof(A87WarehousesFetchFailed);
    public const string A119ShopSelected = nameof(A119ShopSelected);

    /// <summary>
    /// Gets the localizer: the messages' texts are not shipped, so it answers the key with its arguments
    /// </summary>
    public static Lazy<KeyLocalizer> Localizer { get; } = new(() => new KeyLocalizer());

    /// <summary>
    /// Represents a localizer that answers the key
    /// </summary>
    public class KeyLocalizer
    {
        public string this[string key, params object[] args]
            => args?.Length > 0 ? $"{key}: {string.Join(", ", args)}" : key;
    }
}
