/*
 * Plain data classes that Newtonsoft.Json maps to and from the marketplace's snake_case JSON
 * through JsonProperty attributes, covering self-shipment and package details, image uploads,
 * warehouses, shipping providers, order search and detail, and product create, edit and detail
 * payloads. They hold no logic or shared state: response wrappers such as SearchOrdersData,
 * OrdersData and WarehousesData hold lists of item classes, and small shapes such as OrderPackage,
 * SalesAttribute, PackageWeight, PackageDimensions and TikTokProductAttribute are reused across
 * requests and responses, so changing one changes every payload that embeds it. Money, weights and
 * dimensions travel as strings and times as nullable longs, so callers parse or convert them. A
 * non-nullable reference property initialised with null! stays null when the JSON omits its key,
 * because the initialiser only silences the compiler's nullable warning.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api;

#region Logistics & Fulfillment

/// <summary>Shipment (self-ship) data for fulfillment</summary>
public class SelfShipment
{
    /// <summary>
    /// Both fields are nullable, so a shipment can be serialized with either part unset; the
    /// client's serializer settings ignore null values, so an unset part is left out of the body.
    /// </summary>
    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonProperty("shipping_provider_id")]
    public string? ShippingProviderId { get; set; }
}

/// <summary>Package detail response</summary>
public class PackageDetailData
{
    /// <summary>
    /// Every member of the package detail is nullable, so a response that omits a key deserializes
    /// with that member null, and both lists below need a null check before they are iterated.
    /// </summary>
    [JsonProperty("package_id")]
    public string? PackageId { get; set; }

    [JsonProperty("package_status")]
    public string? PackageStatus { get; set; }

    [JsonProperty("shipping_type")]
    public string? ShippingType { get; set; }

    [JsonProperty("delivery_option_id")]
    public string? DeliveryOptionId { get; set; }

    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonProperty("shipping_provider_id")]
    public string? ShippingProviderId { get; set; }

    [JsonProperty("shipping_provider_name")]
    public string? ShippingProviderName { get; set; }

    /// <summary>
    /// Line items appear only as id strings, and orders come as OrderPackage objects that carry
    /// nothing but an Id, so both lists give references rather than full order or line data.
    /// </summary>
    [JsonProperty("order_line_item_ids")]
    public List<string>? OrderLineItemIds { get; set; }

    [JsonProperty("orders")]
    public List<OrderPackage>? Orders { get; set; }
}

#endregion

#region Image & Warehouse Management

/// <summary>Image upload response</summary>
public class ImageUploadData
{
    /// <summary>
    /// Uri and Url are declared non-nullable but get their values only from the JSON; if the
    /// response lacks either key the property stays null despite its type. ImageRef, the shape used
    /// for product images, carries a uri under the same key.
    /// </summary>
    [JsonProperty("uri")]
    public string Uri { get; set; } = null!;

    [JsonProperty("url")]
    public string Url { get; set; } = null!;

    /// <summary>
    /// Height and Width are plain ints, so a response without them reads as 0 rather than null, and
    /// a zero size cannot be told apart from a missing one.
    /// </summary>
    [JsonProperty("height")]
    public int Height { get; set; }

    [JsonProperty("width")]
    public int Width { get; set; }

    [JsonProperty("use_case")]
    public string? UseCase { get; set; }
}

/// <summary>Warehouse list response</summary>
public class WarehousesData
{
    /// <summary>
    /// The list is null when the key is missing or null and empty when the array is empty, so code
    /// that iterates it has to handle both cases.
    /// </summary>
    [JsonProperty("warehouses")]
    public List<Warehouse>? Warehouses { get; set; }
}

/// <summary>Warehouse info</summary>
public class Warehouse
{
    /// <summary>
    /// Id starts as null! and is set only by deserialization, so a warehouse entry without an id
    /// key keeps a null Id despite the non-nullable type.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("effect_status")]
    public string? EffectStatus { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("sub_type")]
    public string? SubType { get; set; }

    /// <summary>
    /// IsDefault is a non-nullable bool, so a warehouse without the key reads as false; if no entry
    /// in the list carries true, nothing in these shapes marks a default warehouse.
    /// </summary>
    [JsonProperty("is_default")]
    public bool IsDefault { get; set; }

    /// <summary>
    /// Address is nullable and every field of WarehouseAddress is nullable too, so reading City or
    /// PostalCode needs a null check at both levels.
    /// </summary>
    [JsonProperty("address")]
    public WarehouseAddress? Address { get; set; }
}

/// <summary>Warehouse address</summary>
public class WarehouseAddress
{
    [JsonProperty("region_code")]
    public string? RegionCode { get; set; }

    [JsonProperty("city")]
    public string? City { get; set; }

    [JsonProperty("postal_code")]
    public string? PostalCode { get; set; }

    [JsonProperty("full_address")]
    public string? FullAddress { get; set; }
}

/// <summary>Shipping providers response</summary>
public class ShippingProvidersData
{
    [JsonProperty("shipping_providers")]
    public List<ShippingProvider>? ShippingProviders { get; set; }
}

/// <summary>Shipping provider</summary>
public class ShippingProvider
{
    /// <summary>
    /// Only id and name are mapped; any other keys in a provider entry are dropped, since
    /// Newtonsoft ignores unknown members by default.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }
}

#endregion

#region Order Management

/// <summary>Search orders request</summary>
public class SearchOrdersRequest
{
    /// <summary>
    /// Every filter is nullable so an unset filter stays null, and the client's serializer settings
    /// leave a null out of the request body.
    /// </summary>
    [JsonProperty("order_status")]
    public string? OrderStatus { get; set; }

    /// <summary>
    /// The four time bounds are raw long values with no unit conversion in this class, so the
    /// caller fixes the unit and keeps it the same for the creation and update windows.
    /// </summary>
    [JsonProperty("create_time_ge")]
    public long? CreateTimeGe { get; set; }

    [JsonProperty("create_time_lt")]
    public long? CreateTimeLt { get; set; }

    [JsonProperty("update_time_ge")]
    public long? UpdateTimeGe { get; set; }

    [JsonProperty("update_time_lt")]
    public long? UpdateTimeLt { get; set; }

    [JsonProperty("shipping_type")]
    public string? ShippingType { get; set; }

    /// <summary>
    /// IsBuyerRequestCancel is bool? here but plain bool on TikTokOrder: in the request, null
    /// leaves the filter unset, while on an order a missing key reads as false.
    /// </summary>
    [JsonProperty("is_buyer_request_cancel")]
    public bool? IsBuyerRequestCancel { get; set; }
}

/// <summary>Search orders response</summary>
public class SearchOrdersData
{
    /// <summary>
    /// NextPageToken is the only paging value returned; SearchOrdersRequest has no field for it.
    /// </summary>
    [JsonProperty("next_page_token")]
    public string? NextPageToken { get; set; }

    /// <summary>
    /// TotalCount is a plain int, so a response without the key reads as 0, the same as a search
    /// that matched nothing.
    /// </summary>
    [JsonProperty("total_count")]
    public int TotalCount { get; set; }

    [JsonProperty("orders")]
    public List<TikTokOrder>? Orders { get; set; }
}

/// <summary>Order detail response</summary>
public class OrdersData
{
    /// <summary>
    /// Holds the same TikTokOrder shape as SearchOrdersData, so a change to TikTokOrder alters both
    /// search results and detail lookups.
    /// </summary>
    [JsonProperty("orders")]
    public List<TikTokOrder>? Orders { get; set; }
}

/// <summary>TikTok order</summary>
public class TikTokOrder
{
    /// <summary>
    /// Id starts as null! and is filled only by deserialization, so an order entry lacking an id
    /// key keeps a null Id.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("fulfillment_type")]
    public string? FulfillmentType { get; set; }

    [JsonProperty("shipping_type")]
    public string? ShippingType { get; set; }

    [JsonProperty("delivery_type")]
    public string? DeliveryType { get; set; }

    [JsonProperty("delivery_option_id")]
    public string? DeliveryOptionId { get; set; }

    [JsonProperty("delivery_option_name")]
    public string? DeliveryOptionName { get; set; }

    [JsonProperty("shipping_provider_id")]
    public string? ShippingProviderId { get; set; }

    [JsonProperty("shipping_provider")]
    public string? ShippingProvider { get; set; }

    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonProperty("warehouse_id")]
    public string? WarehouseId { get; set; }

    /// <summary>
    /// All time fields are nullable longs left unconverted, so a missing key leaves the field null
    /// rather than 0, and comparing one with a local date needs an explicit conversion by the
    /// caller.
    /// </summary>
    [JsonProperty("create_time")]
    public long? CreateTime { get; set; }

    [JsonProperty("paid_time")]
    public long? PaidTime { get; set; }

    [JsonProperty("update_time")]
    public long? UpdateTime { get; set; }

    [JsonProperty("cancel_time")]
    public long? CancelTime { get; set; }

    [JsonProperty("delivery_time")]
    public long? DeliveryTime { get; set; }

    [JsonProperty("rts_sla_time")]
    public long? RtsSlaTime { get; set; }

    [JsonProperty("cancel_order_sla_time")]
    public long? CancelOrderSlaTime { get; set; }

    [JsonProperty("request_cancel_time")]
    public long? RequestCancelTime { get; set; }

    /// <summary>
    /// These flags are plain bools, so each one reads as false when its key is absent.
    /// </summary>
    [JsonProperty("is_buyer_request_cancel")]
    public bool IsBuyerRequestCancel { get; set; }

    [JsonProperty("cancellation_initiator")]
    public string? CancellationInitiator { get; set; }

    [JsonProperty("cancel_reason")]
    public string? CancelReason { get; set; }

    [JsonProperty("buyer_message")]
    public string? BuyerMessage { get; set; }

    [JsonProperty("buyer_email")]
    public string? BuyerEmail { get; set; }

    [JsonProperty("user_id")]
    public string? UserId { get; set; }

    [JsonProperty("seller_note")]
    public string? SellerNote { get; set; }

    [JsonProperty("is_sample_order")]
    public bool IsSampleOrder { get; set; }

    [JsonProperty("is_replacement_order")]
    public bool IsReplacementOrder { get; set; }

    [JsonProperty("order_type")]
    public string? OrderType { get; set; }

    /// <summary>
    /// Packages holds OrderPackage objects, which carry only an id, so package status and tracking
    /// come from PackageDetailData or from the per-item fields of each line item.
    /// </summary>
    [JsonProperty("packages")]
    public List<OrderPackage>? Packages { get; set; }

    [JsonProperty("payment")]
    public OrderPayment? Payment { get; set; }

    [JsonProperty("recipient_address")]
    public RecipientAddress? RecipientAddress { get; set; }

    [JsonProperty("line_items")]
    public List<OrderLineItem>? LineItems { get; set; }
}

/// <summary>Order package reference</summary>
public class OrderPackage
{
    [JsonProperty("id")]
    public string Id { get; set; } = null!;
}

/// <summary>Order payment details</summary>
public class OrderPayment
{
    /// <summary>
    /// Every amount, including tax and fees, is a string with Currency beside it; totals or
    /// comparisons need a parse first, and a missing amount stays null rather than becoming zero.
    /// </summary>
    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("sub_total")]
    public string? SubTotal { get; set; }

    [JsonProperty("shipping_fee")]
    public string? ShippingFee { get; set; }

    [JsonProperty("seller_discount")]
    public string? SellerDiscount { get; set; }

    [JsonProperty("platform_discount")]
    public string? PlatformDiscount { get; set; }

    [JsonProperty("total_amount")]
    public string? TotalAmount { get; set; }

    [JsonProperty("original_total_product_price")]
    public string? OriginalTotalProductPrice { get; set; }

    [JsonProperty("original_shipping_fee")]
    public string? OriginalShippingFee { get; set; }

    [JsonProperty("shipping_fee_seller_discount")]
    public string? ShippingFeeSellerDiscount { get; set; }

    [JsonProperty("shipping_fee_platform_discount")]
    public string? ShippingFeePlatformDiscount { get; set; }

    [JsonProperty("tax")]
    public string? Tax { get; set; }

    [JsonProperty("shipping_fee_tax")]
    public string? ShippingFeeTax { get; set; }

    [JsonProperty("product_tax")]
    public string? ProductTax { get; set; }

    [JsonProperty("retail_delivery_fee")]
    public string? RetailDeliveryFee { get; set; }

    [JsonProperty("handling_fee")]
    public string? HandlingFee { get; set; }

    [JsonProperty("item_insurance_fee")]
    public string? ItemInsuranceFee { get; set; }
}

/// <summary>Order recipient address</summary>
public class RecipientAddress
{
    /// <summary>
    /// The address comes both as FullAddress and as separate name, detail and four line fields,
    /// each of them nullable, so building a postal address needs fallbacks between these forms.
    /// </summary>
    [JsonProperty("full_address")]
    public string? FullAddress { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("first_name")]
    public string? FirstName { get; set; }

    [JsonProperty("last_name")]
    public string? LastName { get; set; }

    [JsonProperty("phone_number")]
    public string? PhoneNumber { get; set; }

    [JsonProperty("address_detail")]
    public string? AddressDetail { get; set; }

    [JsonProperty("address_line1")]
    public string? AddressLine1 { get; set; }

    [JsonProperty("address_line2")]
    public string? AddressLine2 { get; set; }

    [JsonProperty("address_line3")]
    public string? AddressLine3 { get; set; }

    [JsonProperty("address_line4")]
    public string? AddressLine4 { get; set; }

    [JsonProperty("postal_code")]
    public string? PostalCode { get; set; }

    [JsonProperty("region_code")]
    public string? RegionCode { get; set; }

    [JsonProperty("post_town")]
    public string? PostTown { get; set; }

    /// <summary>
    /// Each DistrictInfo entry carries its own AddressLevel and names, so an entry is identified by
    /// that field, and the whole list may be null.
    /// </summary>
    [JsonProperty("district_info")]
    public List<DistrictInfo>? DistrictInfo { get; set; }

    /// <summary>
    /// DeliveryPreferences is nullable, and its single DropOffLocation field is a nullable string
    /// as well.
    /// </summary>
    [JsonProperty("delivery_preferences")]
    public DeliveryPreferences? DeliveryPreferences { get; set; }
}

/// <summary>Address district info</summary>
public class DistrictInfo
{
    [JsonProperty("address_level_name")]
    public string? AddressLevelName { get; set; }

    [JsonProperty("address_name")]
    public string? AddressName { get; set; }

    [JsonProperty("address_level")]
    public string? AddressLevel { get; set; }

    [JsonProperty("iso_code")]
    public string? IsoCode { get; set; }
}

/// <summary>Delivery preferences</summary>
public class DeliveryPreferences
{
    [JsonProperty("drop_off_location")]
    public string? DropOffLocation { get; set; }
}

/// <summary>Order line item</summary>
public class OrderLineItem
{
    /// <summary>
    /// Each line item has its own package, tracking and shipping provider fields, so the items of
    /// one order can be split across packages and each item's shipment is read from the item
    /// itself.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("sku_id")]
    public string? SkuId { get; set; }

    [JsonProperty("product_id")]
    public string? ProductId { get; set; }

    [JsonProperty("product_name")]
    public string? ProductName { get; set; }

    [JsonProperty("sku_name")]
    public string? SkuName { get; set; }

    [JsonProperty("sku_image")]
    public string? SkuImage { get; set; }

    [JsonProperty("seller_sku")]
    public string? SellerSku { get; set; }

    [JsonProperty("display_status")]
    public string? DisplayStatus { get; set; }

    [JsonProperty("package_status")]
    public string? PackageStatus { get; set; }

    [JsonProperty("package_id")]
    public string? PackageId { get; set; }

    /// <summary>
    /// Prices and discounts are strings with their own Currency on every line, so a line total
    /// needs a parse of each value, and a null price stays null rather than zero.
    /// </summary>
    [JsonProperty("original_price")]
    public string? OriginalPrice { get; set; }

    [JsonProperty("sale_price")]
    public string? SalePrice { get; set; }

    [JsonProperty("seller_discount")]
    public string? SellerDiscount { get; set; }

    [JsonProperty("platform_discount")]
    public string? PlatformDiscount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    /// <summary>
    /// ItemTax is a list, so a line can carry several taxes, each with its own type, amount and
    /// rate.
    /// </summary>
    [JsonProperty("item_tax")]
    public List<ItemTax>? ItemTax { get; set; }

    [JsonProperty("shipping_vat_amount")]
    public string? ShippingVatAmount { get; set; }

    [JsonProperty("cancel_reason")]
    public string? CancelReason { get; set; }

    [JsonProperty("cancel_user")]
    public string? CancelUser { get; set; }

    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonProperty("shipping_provider_id")]
    public string? ShippingProviderId { get; set; }

    [JsonProperty("shipping_provider_name")]
    public string? ShippingProviderName { get; set; }

    /// <summary>
    /// IsGift reads as false when the key is absent, while RtsTime is a nullable long that stays
    /// null.
    /// </summary>
    [JsonProperty("is_gift")]
    public bool IsGift { get; set; }

    [JsonProperty("rts_time")]
    public long? RtsTime { get; set; }
}

/// <summary>Item tax info</summary>
public class ItemTax
{
    /// <summary>
    /// Rate and amount are both strings, so neither is checked against the other here.
    /// </summary>
    [JsonProperty("tax_type")]
    public string? TaxType { get; set; }

    [JsonProperty("tax_amount")]
    public string? TaxAmount { get; set; }

    [JsonProperty("tax_rate")]
    public string? TaxRate { get; set; }
}

#endregion

#region Product Management

/// <summary>Create product request</summary>
public class CreateProductRequest
{
    /// <summary>
    /// SaveMode, Title and CategoryId start as null!, so the caller must set them before
    /// serializing or they are left out of the body. EditProductRequest adds nothing and inherits every
    /// mapped property with its attribute, so create and edit bodies have exactly the same JSON
    /// shape.
    /// </summary>
    [JsonProperty("save_mode")]
    public string SaveMode { get; set; } = null!;

    [JsonProperty("title")]
    public string Title { get; set; } = null!;

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("category_id")]
    public string CategoryId { get; set; } = null!;

    [JsonProperty("category_version")]
    public string? CategoryVersion { get; set; }

    [JsonProperty("brand_id")]
    public string? BrandId { get; set; }

    /// <summary>
    /// MainImages is a list of ImageRef, each holding only a uri, so images are referred to by uri
    /// rather than sent as content in this body.
    /// </summary>
    [JsonProperty("main_images")]
    public List<ImageRef>? MainImages { get; set; }

    [JsonProperty("package_weight")]
    public PackageWeight? PackageWeight { get; set; }

    [JsonProperty("package_dimensions")]
    public PackageDimensions? PackageDimensions { get; set; }

    /// <summary>
    /// TikTokProductAttribute.Values is non-nullable but starts as null!, so an attribute built
    /// without values leaves its values key out.
    /// </summary>
    [JsonProperty("product_attributes")]
    public List<TikTokProductAttribute>? ProductAttributes { get; set; }

    [JsonProperty("skus")]
    public List<ProductSku>? Skus { get; set; }

    [JsonProperty("external_product_id")]
    public string? ExternalProductId { get; set; }

    [JsonProperty("responsible_person_ids")]
    public List<string>? ResponsiblePersonIds { get; set; }

    [JsonProperty("manufacturer_ids")]
    public List<string>? ManufacturerIds { get; set; }

    /// <summary>
    /// IdempotencyKey is sent as one more string field; nothing in these classes generates or fills
    /// it.
    /// </summary>
    [JsonProperty("idempotency_key")]
    public string? IdempotencyKey { get; set; }
}

/// <summary>Edit product request</summary>
public class EditProductRequest : CreateProductRequest
{
}

/// <summary>Image reference</summary>
public class ImageRef
{
    [JsonProperty("uri")]
    public string Uri { get; set; } = null!;
}

/// <summary>Package weight</summary>
public class PackageWeight
{
    /// <summary>
    /// Value is a string beside a separate Unit, so the caller formats the number, decimal
    /// separator included; ProductDetail reads back this same shape.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; } = null!;

    [JsonProperty("unit")]
    public string Unit { get; set; } = null!;
}

/// <summary>Package dimensions</summary>
public class PackageDimensions
{
    /// <summary>
    /// All three dimensions share one Unit string, and each number is sent as text formatted by the
    /// caller.
    /// </summary>
    [JsonProperty("length")]
    public string Length { get; set; } = null!;

    [JsonProperty("width")]
    public string Width { get; set; } = null!;

    [JsonProperty("height")]
    public string Height { get; set; } = null!;

    [JsonProperty("unit")]
    public string Unit { get; set; } = null!;
}

/// <summary>TikTok product attribute</summary>
public class TikTokProductAttribute
{
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Values is declared non-nullable but is null until set or deserialized, so a response
    /// attribute without a values key keeps a null list.
    /// </summary>
    [JsonProperty("values")]
    public List<TikTokProductAttributeValue> Values { get; set; } = null!;
}

/// <summary>TikTok product attribute value</summary>
public class TikTokProductAttributeValue
{
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }
}

/// <summary>Product SKU</summary>
public class ProductSku
{
    /// <summary>
    /// Id is nullable here while CreatedSku.Id is not, so a SKU can be sent without an id;
    /// SellerSku, ExternalSkuId and SalesAttributes appear in both shapes.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("sales_attributes")]
    public List<SalesAttribute>? SalesAttributes { get; set; }

    [JsonProperty("seller_sku")]
    public string? SellerSku { get; set; }

    [JsonProperty("external_sku_id")]
    public string? ExternalSkuId { get; set; }

    /// <summary>
    /// IdentifierCode requires both Code and Type, which start as null! and are left out unless
    /// set.
    /// </summary>
    [JsonProperty("identifier_code")]
    public IdentifierCode? IdentifierCode { get; set; }

    /// <summary>
    /// Inventory is a list of per-warehouse quantities, each keyed by a WarehouseId string like
    /// Warehouse.Id, so a SKU stocked in two warehouses carries two entries.
    /// </summary>
    [JsonProperty("inventory")]
    public List<SkuInventory>? Inventory { get; set; }

    [JsonProperty("price")]
    public SkuPrice? Price { get; set; }
}

/// <summary>SKU sales attribute</summary>
public class SalesAttribute
{
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("value_id")]
    public string ValueId { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("value_name")]
    public string? ValueName { get; set; }
}

/// <summary>SKU identifier code</summary>
public class IdentifierCode
{
    [JsonProperty("code")]
    public string Code { get; set; } = null!;

    [JsonProperty("type")]
    public string Type { get; set; } = null!;
}

/// <summary>SKU inventory</summary>
public class SkuInventory
{
    [JsonProperty("warehouse_id")]
    public string WarehouseId { get; set; } = null!;

    [JsonProperty("quantity")]
    public int Quantity { get; set; }
}

/// <summary>SKU price</summary>
public class SkuPrice
{
    /// <summary>
    /// Amount and Currency are non-nullable strings that start as null!, while SalePrice and
    /// TaxExclusivePrice are optional; all prices are text the caller formats and parses.
    /// </summary>
    [JsonProperty("amount")]
    public string Amount { get; set; } = null!;

    [JsonProperty("currency")]
    public string Currency { get; set; } = null!;

    [JsonProperty("sale_price")]
    public string? SalePrice { get; set; }

    [JsonProperty("tax_exclusive_price")]
    public string? TaxExclusivePrice { get; set; }
}

/// <summary>Create product response data</summary>
public class CreateProductData
{
    /// <summary>
    /// ProductId starts as null! and is filled only by deserialization; Skus and Warnings stay null
    /// when the response omits them.
    /// </summary>
    [JsonProperty("product_id")]
    public string ProductId { get; set; } = null!;

    [JsonProperty("skus")]
    public List<CreatedSku>? Skus { get; set; }

    /// <summary>
    /// Warnings come back as plain messages beside the product id, so a create response can carry
    /// both a product id and warnings.
    /// </summary>
    [JsonProperty("warnings")]
    public List<ProductWarning>? Warnings { get; set; }
}

/// <summary>Created SKU info</summary>
public class CreatedSku
{
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("seller_sku")]
    public string? SellerSku { get; set; }

    [JsonProperty("external_sku_id")]
    public string? ExternalSkuId { get; set; }

    [JsonProperty("sales_attributes")]
    public List<SalesAttribute>? SalesAttributes { get; set; }
}

/// <summary>Product warning</summary>
public class ProductWarning
{
    [JsonProperty("message")]
    public string Message { get; set; } = null!;
}

/// <summary>Product detail response</summary>
public class ProductDetail
{
    /// <summary>
    /// Status is non-nullable while ProductStatus is a separate nullable field, so the two are read
    /// independently and a missing status key leaves Status null.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("status")]
    public string Status { get; set; } = null!;

    [JsonProperty("product_status")]
    public string? ProductStatus { get; set; }

    [JsonProperty("audit")]
    public ProductAudit? Audit { get; set; }

    [JsonProperty("audit_failed_reasons")]
    public List<AuditFailedReason>? AuditFailedReasons { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("category_chains")]
    public List<TikTokCategory>? CategoryChains { get; set; }

    [JsonProperty("brand")]
    public ProductBrand? Brand { get; set; }

    [JsonProperty("main_images")]
    public List<ProductImage>? MainImages { get; set; }

    [JsonProperty("package_weight")]
    public PackageWeight? PackageWeight { get; set; }

    [JsonProperty("package_dimensions")]
    public PackageDimensions? PackageDimensions { get; set; }

    [JsonProperty("product_attributes")]
    public List<TikTokProductAttribute>? ProductAttributes { get; set; }

    [JsonProperty("skus")]
    public List<ProductDetailSku>? Skus { get; set; }

    [JsonProperty("create_time")]
    public long? CreateTime { get; set; }

    [JsonProperty("update_time")]
    public long? UpdateTime { get; set; }

    /// <summary>
    /// HasDraft is a plain bool, so a detail response without the key reads as false.
    /// </summary>
    [JsonProperty("has_draft")]
    public bool HasDraft { get; set; }
}

/// <summary>Product audit info</summary>
public class ProductAudit
{
    /// <summary>
    /// Status starts as null!, and both reason lists stay null when their keys are absent rather
    /// than becoming empty lists.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; } = null!;

    [JsonProperty("pre_approved_reasons")]
    public List<string>? PreApprovedReasons { get; set; }

    [JsonProperty("not_submitted_reasons")]
    public List<string>? NotSubmittedReasons { get; set; }
}

#endregion
