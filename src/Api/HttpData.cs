/*
 * Gathers the JSON shapes for category data, together with the generic reply envelope. Each
 * category names its parent by id and says whether it is a leaf. Category rules state which
 * certifications, size charts, cash on delivery, package dimensions, responsible person,
 * manufacturer and seller SKU a category supports or requires. Attributes carry their allowed
 * values and requirement conditions. TikTokShopEnvelope<T> wraps any of these shapes, placing the
 * reply's code, message and request id beside a Data field of type T.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using System.ComponentModel;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class CategoriesData
    {
        [JsonProperty("categories")]
        public List<TikTokCategory>? Categories { get; set; }
    }

    public class TikTokCategory
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("parent_id")]
        public string? ParentId { get; set; }

        [JsonProperty("local_name")]
        public string? LocalName { get; set; }

        /// <summary>
        /// A plain bool, so a reply without is_leaf reads as not a leaf.
        /// </summary>
        [JsonProperty("is_leaf")]
        public bool IsLeaf { get; set; }

        [JsonProperty("permission_statuses")]
        public List<string>? PermissionStatuses { get; set; }
    }

    public class CategoryRulesData
    {
        [JsonProperty("product_certifications")]
        public List<CategoryCertification>? ProductCertifications { get; set; }

        /// <summary>
        /// Null when the reply omits size_chart, which is not the same as a rule with both flags
        /// false. The other rule properties behave the same way.
        /// </summary>
        [JsonProperty("size_chart")]
        public SizeChartRule? SizeChart { get; set; }

        [JsonProperty("cod")]
        public SupportedRule? Cod { get; set; }

        [JsonProperty("package_dimension")]
        public RequiredRule? PackageDimension { get; set; }

        [JsonProperty("responsible_person")]
        public RequiredRule? ResponsiblePerson { get; set; }

        [JsonProperty("manufacturer")]
        public RequiredRule? Manufacturer { get; set; }

        [JsonProperty("seller_sku")]
        public RequiredRule? SellerSku { get; set; }
    }

    public class CategoryCertification
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("is_required")]
        public bool IsRequired { get; set; }
    }

    public class SizeChartRule
    {
        [JsonProperty("is_supported")]
        public bool IsSupported { get; set; }

        [JsonProperty("is_required")]
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// Shared by four rules that only report whether the item is required. SupportedRule plays the
    /// same part for rules that only report support.
    /// </summary>
    public class RequiredRule
    {
        [JsonProperty("is_required")]
        public bool IsRequired { get; set; }
    }

    public class SupportedRule
    {
        [JsonProperty("is_supported")]
        public bool IsSupported { get; set; }
    }

    public class AttributesData
    {
        [JsonProperty("attributes")]
        public List<CategoryAttribute>? Attributes { get; set; }
    }

    public class CategoryAttribute
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("is_requried")]
        public bool IsRequired { get; set; }

        [JsonProperty("is_customizable")]
        public bool IsCustomizable { get; set; }

        [JsonProperty("is_multiple_selection")]
        public bool IsMultipleSelection { get; set; }

        /// <summary>
        /// Null when the reply sends no values list, so callers check it before enumerating.
        /// </summary>
        [JsonProperty("values")]
        public List<CategoryAttributeValue>? Values { get; set; }

        [JsonProperty("requirement_conditions")]
        public List<RequirementCondition>? RequirementConditions { get; set; }
    }

    public class CategoryAttributeValue
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }
    }

    public class RequirementCondition
    {
        [JsonProperty("condition_type")]
        public string? ConditionType { get; set; }

        [JsonProperty("attribute_id")]
        public string? AttributeId { get; set; }

        [JsonProperty("attribute_value_id")]
        public string? AttributeValueId { get; set; }
    }

    /// <summary>
    /// T is the shape of the data payload. For example, TikTokShopEnvelope&lt;CategoriesData&gt;
    /// binds data.categories into Data.Categories.
    /// </summary>
    public class TikTokShopEnvelope<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("request_id")]
        public string? RequestId { get; set; }

        /// <summary>
        /// For a reference type T, a missing data field leaves this null, so callers check it
        /// before use.
        /// </summary>
        [JsonProperty("data")]
        public T? Data { get; set; }
    }
}
