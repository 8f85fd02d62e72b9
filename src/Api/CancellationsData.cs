/*
 * Defines the JSON request for searching cancellations and the paged reply it maps into. The
 * request filters by order ids, cancel types, statuses and a creation-time window. The reply holds
 * a page of cancellations with a total count and a next-page token. Each cancellation carries its
 * line items, the seller's next actions with deadlines, and whether stock should be replenished.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class SearchCancellationsRequest
    {
        [JsonProperty("order_ids")]
        public List<string>? OrderIds { get; set; }

        [JsonProperty("cancel_types")]
        public List<string>? CancelTypes { get; set; }

        /// <summary>
        /// Takes a list of statuses here, while Cancellation.CancelStatus holds a single string.
        /// </summary>
        [JsonProperty("cancel_status")]
        public List<string>? CancelStatus { get; set; }

        /// <summary>
        /// By their JSON names, this bound is inclusive and CreateTimeLt is exclusive, so the two
        /// form a half-open window on creation time.
        /// </summary>
        [JsonProperty("create_time_ge")]
        public long? CreateTimeGe { get; set; }

        [JsonProperty("create_time_lt")]
        public long? CreateTimeLt { get; set; }
    }

    public class SearchCancellationsData
    {
        [JsonProperty("cancellations")]
        public List<Cancellation>? Cancellations { get; set; }

        [JsonProperty("total_count")]
        public int TotalCount { get; set; }

        [JsonProperty("next_page_token")]
        public string? NextPageToken { get; set; }
    }

    public class Cancellation
    {
        [JsonProperty("cancel_id")]
        public string? CancelId { get; set; }

        [JsonProperty("order_id")]
        public string? OrderId { get; set; }

        [JsonProperty("cancel_type")]
        public string? CancelType { get; set; }

        [JsonProperty("cancel_status")]
        public string? CancelStatus { get; set; }

        [JsonProperty("role")]
        public string? Role { get; set; }

        [JsonProperty("cancel_reason")]
        public string? CancelReason { get; set; }

        [JsonProperty("cancel_reason_text")]
        public string? CancelReasonText { get; set; }

        /// <summary>
        /// Nullable, so a missing time stays null rather than reading as zero; UpdateTime works the
        /// same way.
        /// </summary>
        [JsonProperty("create_time")]
        public long? CreateTime { get; set; }

        [JsonProperty("update_time")]
        public long? UpdateTime { get; set; }

        /// <summary>
        /// Each entry pairs an action with an optional deadline.
        /// </summary>
        [JsonProperty("seller_next_action_response")]
        public List<SellerNextAction>? SellerNextActionResponse { get; set; }

        [JsonProperty("cancel_line_items")]
        public List<CancelLineItem>? CancelLineItems { get; set; }

        /// <summary>
        /// A plain bool, so an absent field reads as false.
        /// </summary>
        [JsonProperty("should_replenish_stock")]
        public bool ShouldReplenishStock { get; set; }
    }

    public class SellerNextAction
    {
        [JsonProperty("action")]
        public string? Action { get; set; }

        [JsonProperty("deadline")]
        public long? Deadline { get; set; }
    }

    public class CancelLineItem
    {
        [JsonProperty("cancel_line_item_id")]
        public string? CancelLineItemId { get; set; }

        [JsonProperty("order_line_item_id")]
        public string? OrderLineItemId { get; set; }

        [JsonProperty("sku_id")]
        public string? SkuId { get; set; }
    }
}
