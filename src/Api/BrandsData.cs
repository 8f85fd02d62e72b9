/*
 * Maps a page of brand results from JSON: the brands, a total count and a token for the next page.
 * Each brand carries an id, a name, an authorization status and a brand status.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class BrandsData
    {
        [JsonProperty("brands")]
        public List<Brand>? Brands { get; set; }

        [JsonProperty("total_count")]
        public int TotalCount { get; set; }

        [JsonProperty("next_page_token")]
        public string? NextPageToken { get; set; }
    }

    public class Brand
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("authorized_status")]
        public string? AuthorizedStatus { get; set; }

        /// <summary>
        /// A plain bool, so an absent is_t1_brand leaves it false.
        /// </summary>
        [JsonProperty("is_t1_brand")]
        public bool IsT1Brand { get; set; }

        [JsonProperty("brand_status")]
        public string? BrandStatus { get; set; }
    }
}
