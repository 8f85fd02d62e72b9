/*
 * Maps the after-sale eligibility reply. For each SKU there is a list of request types, each
 * saying whether it is allowed and, when it is not, giving a code and a reason. Each entry also
 * lists the reason names on offer and the order line items it covers.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class AftersaleEligibilityData
    {
        [JsonProperty("sku_eligibility")]
        public List<SkuEligibility>? SkuEligibility { get; set; }
    }

    public class SkuEligibility
    {
        [JsonProperty("sku_id")]
        public string? SkuId { get; set; }

        [JsonProperty("line_item_eligibility")]
        public List<LineItemEligibility>? LineItemEligibility { get; set; }
    }

    public class LineItemEligibility
    {
        [JsonProperty("request_type")]
        public string? RequestType { get; set; }

        [JsonProperty("eligible")]
        public bool Eligible { get; set; }

        /// <summary>
        /// Nullable, unlike Eligible, so an entry with no code keeps null here.
        /// </summary>
        [JsonProperty("ineligible_code")]
        public int? IneligibleCode { get; set; }

        [JsonProperty("ineligible_reason")]
        public string? IneligibleReason { get; set; }

        [JsonProperty("available_reason_names")]
        public List<string>? AvailableReasonNames { get; set; }

        [JsonProperty("order_line_items_ids")]
        public List<string>? OrderLineItemsIds { get; set; }
    }
}
