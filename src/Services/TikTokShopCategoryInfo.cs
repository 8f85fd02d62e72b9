namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents a TikTok Shop category with its path, for the category pickers
/// </summary>
public class TikTokShopCategoryInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }

    public string DisplayName => $"{Path} ({Id})";
}
