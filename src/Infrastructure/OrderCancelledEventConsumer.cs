using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Infrastructure;

/// <summary>
/// Represents the consumer that queues the TikTok Shop cancellation of a store order cancelled in the store
/// </summary>
public class OrderCancelledEventConsumer : IConsumer<OrderCancelledEvent>
{
    protected readonly TikTokShopManager _tikTokShopManager;

    public OrderCancelledEventConsumer(TikTokShopManager tikTokShopManager)
    {
        _tikTokShopManager = tikTokShopManager;
    }

    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _tikTokShopManager.MarkCancelledInNopAsync(eventMessage.Order);
    }
}
