/*
 * Pairs the JSON body that asks to cancel an order, giving the order and a reason, with the reply
 * shape that returns the cancellation id and status.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class CancelOrderRequest
    {
        [JsonProperty("order_id")]
        public string? OrderId { get; set; }

        [JsonProperty("cancel_reason")]
        public string? CancelReason { get; set; }
    }

    public class CancelOrderData
    {
        [JsonProperty("cancel_id")]
        public string? CancelId { get; set; }

        [JsonProperty("cancel_status")]
        public string? CancelStatus { get; set; }
    }
}
