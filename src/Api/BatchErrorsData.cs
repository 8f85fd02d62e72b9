/*
 * Holds the JSON shapes for batch error replies, mapped with Newtonsoft attributes: a list of
 * errors, each with a code, a message and an optional detail that can carry nested extra errors.
 * TikTokShopBatchError.ToString turns one error and its extra errors into a single readable line.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class BatchErrorsData
    {
        [JsonProperty("errors")]
        public List<TikTokShopBatchError>? Errors { get; set; }
    }

    public class TikTokShopBatchError
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("detail")]
        public TikTokShopBatchErrorDetail? Detail { get; set; }

        public override string ToString()
        {
            // Null entries are dropped, and an extra error shows its warehouse only when
            // WarehouseId is non-empty.
            var extraErrors = Detail?.ExtraErrors?
                .Where(error => error is not null)
                .Select(error => string.IsNullOrEmpty(error.WarehouseId)
                    ? $"{error.Code}: {error.Message}"
                    : $"{error.Code}: {error.Message} (warehouse {error.WarehouseId})")
                .ToList();
            // Example: code 5 and message "bad", with one extra error 7 "stock" in warehouse W1,
            // gives "5: bad (7: stock (warehouse W1))". With no extra errors it gives just "5:
            // bad".
            return extraErrors is not null && extraErrors.Any()
                ? $"{Code}: {Message} ({string.Join("; ", extraErrors)})"
                : $"{Code}: {Message}";
        }
    }

    public class TikTokShopBatchErrorDetail
    {
        [JsonProperty("product_id")]
        public string? ProductId { get; set; }

        [JsonProperty("sku_id")]
        public string? SkuId { get; set; }

        [JsonProperty("package_id")]
        public string? PackageId { get; set; }

        [JsonProperty("extra_errors")]
        public List<TikTokShopExtraError>? ExtraErrors { get; set; }
    }

    public class TikTokShopExtraError
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("warehouse_id")]
        public string? WarehouseId { get; set; }
    }

    /// <summary>
    /// Declares no members, so any JSON object binds to it and none of its fields are kept.
    /// </summary>
    public class EmptyData
    {
    }
}
