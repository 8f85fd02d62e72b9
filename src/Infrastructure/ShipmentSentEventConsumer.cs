using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Infrastructure;

/// <summary>
/// Represents the consumer that queues the tracking upload of a sent store shipment
/// </summary>
public class ShipmentSentEventConsumer : IConsumer<ShipmentSentEvent>
{
    protected readonly TikTokShopManager _tikTokShopManager;

    public ShipmentSentEventConsumer(TikTokShopManager tikTokShopManager)
    {
        _tikTokShopManager = tikTokShopManager;
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _tikTokShopManager.QueueShipmentAsync(eventMessage.Shipment);
    }
}
