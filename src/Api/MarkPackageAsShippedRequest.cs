/*
 * Describes the JSON body that marks order line items as shipped under a tracking number and a
 * shipping provider. It also describes the reply, which names the order, the line items, the
 * package id and any warning.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class MarkPackageAsShippedRequest
    {
        [JsonProperty("order_line_item_ids")]
        public List<string>? OrderLineItemIds { get; set; }

        [JsonProperty("tracking_number")]
        public string? TrackingNumber { get; set; }

        [JsonProperty("shipping_provider_id")]
        public string? ShippingProviderId { get; set; }
    }

    public class MarkPackageAsShippedData
    {
        [JsonProperty("order_id")]
        public string? OrderId { get; set; }

        [JsonProperty("order_line_item_ids")]
        public List<string>? OrderLineItemIds { get; set; }

        [JsonProperty("package_id")]
        public string? PackageId { get; set; }

        [JsonProperty("warning")]
        public ProductWarning? Warning { get; set; }
    }
}
