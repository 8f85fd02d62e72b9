/*
 * Plain Newtonsoft.Json data classes whose JsonProperty attributes map the API's snake_case field
 * names to C# properties, so the same types serve both for serializing request bodies and for
 * deserializing response payloads. Search results nest ProductDetailSku entries, which carry
 * SkuStatusInfo, while the price and inventory update requests reuse the SkuPrice and SkuInventory
 * shapes that SKU details return. The classes hold no shared state and no logic, so no call order
 * applies. Whatever a missing field leaves behind is the property's default: null for strings,
 * lists and nullable numbers, and 0 or false for plain value types.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    #region Product Detail

    public class ProductBrand
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class ProductImage
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("urls")]
        public System.Collections.Generic.List<string> Urls { get; set; }
    }

    /// <summary>
    /// The same SKU shape appears inside SearchedProduct.Skus, so search results already carry each
    /// SKU's prices, inventory and status without another lookup.
    /// </summary>
    public class ProductDetailSku
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("seller_sku")]
        public string SellerSku { get; set; }

        [JsonProperty("external_sku_id")]
        public string ExternalSkuId { get; set; }

        [JsonProperty("sales_attributes")]
        public System.Collections.Generic.List<SalesAttribute> SalesAttributes { get; set; }

        /// <summary>
        /// A list rather than a single object, so one SKU can hold several SkuInventory entries; it
        /// is null, not empty, when the response omits the field.
        /// </summary>
        [JsonProperty("inventory")]
        public System.Collections.Generic.List<SkuInventory> Inventory { get; set; }

        [JsonProperty("price")]
        public SkuPrice Price { get; set; }

        [JsonProperty("identifier_code")]
        public IdentifierCode IdentifierCode { get; set; }

        [JsonProperty("status_info")]
        public SkuStatusInfo StatusInfo { get; set; }
    }

    /// <summary>
    /// Status and DeactivationSource are plain strings rather than enums, so any value the API
    /// sends deserializes without error, and comparisons against it must use the exact wire text.
    /// </summary>
    public class SkuStatusInfo
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("deactivation_source")]
        public string DeactivationSource { get; set; }
    }

    #endregion

    #region Product Search

    /// <summary>
    /// The client's serializer settings ignore null values, so an unset Status or SellerSkus is
    /// left out of the body.
    /// </summary>
    public class SearchProductsRequest
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("seller_skus")]
        public System.Collections.Generic.List<string> SellerSkus { get; set; }
    }

    /// <summary>
    /// TotalCount is a non-nullable int, so it reads as 0 when the field is absent, which looks the
    /// same as an empty result.
    /// </summary>
    public class SearchProductsData
    {
        [JsonProperty("total_count")]
        public int TotalCount { get; set; }

        [JsonProperty("products")]
        public System.Collections.Generic.List<SearchedProduct> Products { get; set; }

        [JsonProperty("next_page_token")]
        public string NextPageToken { get; set; }
    }

    public class SearchedProduct
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("skus")]
        public System.Collections.Generic.List<ProductDetailSku> Skus { get; set; }

        [JsonProperty("sales_regions")]
        public System.Collections.Generic.List<string> SalesRegions { get; set; }

        /// <summary>
        /// Nullable, so a missing create_time or update_time yields null instead of 0; callers need
        /// HasValue before using the number.
        /// </summary>
        [JsonProperty("create_time")]
        public long? CreateTime { get; set; }

        [JsonProperty("update_time")]
        public long? UpdateTime { get; set; }

        [JsonProperty("audit")]
        public ProductAudit Audit { get; set; }
    }

    /// <summary>
    /// A product can fail audit in several places, and each entry carries its own reasons and
    /// suggestions lists, either of which may be null.
    /// </summary>
    public class AuditFailedReason
    {
        [JsonProperty("listing_platform")]
        public string ListingPlatform { get; set; }

        [JsonProperty("position")]
        public string Position { get; set; }

        [JsonProperty("reasons")]
        public System.Collections.Generic.List<string> Reasons { get; set; }

        [JsonProperty("suggestions")]
        public System.Collections.Generic.List<string> Suggestions { get; set; }
    }

    #endregion

    #region Request Models

    /// <summary>
    /// Serializes as {"product_ids":["a","b"]} for ProductIds = ["a","b"].
    /// </summary>
    public class ProductIdsRequest
    {
        [JsonProperty("product_ids")]
        public System.Collections.Generic.List<string> ProductIds { get; set; }
    }

    /// <summary>
    /// Produces a body such as {"skus":[{"id":"1","price":{...}}]}, with one SkuPriceUpdate per SKU
    /// and the price object in the same shape the SKU detail uses.
    /// </summary>
    public class UpdatePriceRequest
    {
        [JsonProperty("skus")]
        public System.Collections.Generic.List<SkuPriceUpdate> Skus { get; set; }
    }

    public class SkuPriceUpdate
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("price")]
        public SkuPrice Price { get; set; }
    }

    public class UpdateInventoryRequest
    {
        [JsonProperty("skus")]
        public System.Collections.Generic.List<SkuInventoryUpdate> Skus { get; set; }
    }

    /// <summary>
    /// Mirrors SkuPriceUpdate: the SKU id plus the full SkuInventory list in the shape
    /// ProductDetailSku returns.
    /// </summary>
    public class SkuInventoryUpdate
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("inventory")]
        public System.Collections.Generic.List<SkuInventory> Inventory { get; set; }
    }

    #endregion

    #region Prerequisites

    public class PrerequisitesData
    {
        [JsonProperty("check_results")]
        public System.Collections.Generic.List<PrerequisiteCheck> CheckResults { get; set; }
    }

    public class PrerequisiteCheck
    {
        [JsonProperty("check_item")]
        public string CheckItem { get; set; }

        /// <summary>
        /// A plain bool, so a check that arrives without is_failed deserializes as false and reads
        /// as passed.
        /// </summary>
        [JsonProperty("is_failed")]
        public bool IsFailed { get; set; }

        [JsonProperty("fail_reasons")]
        public System.Collections.Generic.List<string> FailReasons { get; set; }
    }

    #endregion

    #region Authorized Shops

    public class AuthorizedShopsData
    {
        [JsonProperty("shops")]
        public System.Collections.Generic.List<AuthorizedShop> Shops { get; set; }
    }

    public class AuthorizedShop
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("seller_type")]
        public string SellerType { get; set; }

        [JsonProperty("cipher")]
        public string Cipher { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    #endregion

    #region Token

    /// <summary>
    /// Both expiry fields are non-nullable longs kept as received, so a missing value becomes 0;
    /// UserType likewise falls back to 0.
    /// </summary>
    public class TokenData
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("access_token_expire_in")]
        public long AccessTokenExpireIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("refresh_token_expire_in")]
        public long RefreshTokenExpireIn { get; set; }

        [JsonProperty("open_id")]
        public string OpenId { get; set; }

        [JsonProperty("seller_name")]
        public string SellerName { get; set; }

        [JsonProperty("seller_base_region")]
        public string SellerBaseRegion { get; set; }

        [JsonProperty("user_type")]
        public int UserType { get; set; }

        /// <summary>
        /// Null when the response omits granted_scopes, so a membership test on it must allow for
        /// null.
        /// </summary>
        [JsonProperty("granted_scopes")]
        public System.Collections.Generic.List<string> GrantedScopes { get; set; }
    }

    #endregion
}
