namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Represents what an order import does with a line whose product is not found
/// </summary>
public enum UnknownProductBehaviour
{
    CreateUnpublishedProduct = 1,
    UseOneVirtualProduct = 2,
    SkipOrder = 3
}
