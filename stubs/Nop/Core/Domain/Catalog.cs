// Stand-in for nopCommerce's catalog entities (Nop.Core.Domain.Catalog): products, categories, manufacturers, attributes.
// Enum properties are backed by an int "...Id" column; the enum property itself is not mapped.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        SimpleProduct = 5,
        GroupedProduct = 10
    }

    public enum ManageInventoryMethod
    {
        DontManageStock = 0,
        ManageStock = 1,
        ManageStockByAttributes = 2
    }

    public enum LowStockActivity
    {
        Nothing = 0,
        DisableBuyButton = 1,
        Unpublish = 2
    }

    /// <summary>
    /// Only some of nopCommerce's control types are named here; it also stores radio lists,
    /// checkboxes, color and image squares and read-only checkboxes (2, 3, 40, 45, 50). The int
    /// cast still reads those values without error, and ShouldHaveValues returns true for them, as
    /// nopCommerce does.
    /// </summary>
    public enum AttributeControlType
    {
        DropdownList = 1,
        TextBox = 4,
        MultilineTextbox = 10,
        Datepicker = 20,
        FileUpload = 30
    }

    /// <summary>
    /// Only Option is named here; nopCommerce also has CustomText (10), CustomHtmlText (20) and
    /// Hyperlink (30), which the AttributeType cast gives as unnamed values.
    /// </summary>
    public enum SpecificationAttributeType
    {
        Option = 0
    }

    /// <summary>
    /// Only a subset of nopCommerce's product columns is modeled here; properties such as the
    /// parent grouped product, vendor, rental, download and gift-card settings are absent.
    /// </summary>
    public class Product : BaseEntity, ILocalizedEntity, IStoreMappingSupported
    {
        public int ProductTypeId { get; set; }
        public ProductType ProductType { get => (ProductType)ProductTypeId; set => ProductTypeId = (int)value; }
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public bool VisibleIndividually { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool LimitedToStores { get; set; }
        public bool DisableBuyButton { get; set; }
        public DateTime? AvailableStartDateTimeUtc { get; set; }
        public DateTime? AvailableEndDateTimeUtc { get; set; }
        public decimal Price { get; set; }
        public decimal ProductCost { get; set; }
        public int TaxCategoryId { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool IsShipEnabled { get; set; }
        public int ManageInventoryMethodId { get; set; }
        public ManageInventoryMethod ManageInventoryMethod { get => (ManageInventoryMethod)ManageInventoryMethodId; set => ManageInventoryMethodId = (int)value; }
        public int StockQuantity { get; set; }
        public int MinStockQuantity { get; set; }
        public int LowStockActivityId { get; set; }
        public LowStockActivity LowStockActivity { get => (LowStockActivity)LowStockActivityId; set => LowStockActivityId = (int)value; }
        public int OrderMinimumQuantity { get; set; }
        public int OrderMaximumQuantity { get; set; }
        public decimal Weight { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    /// <summary>A change of a product's (or combination's) stock, with its reason.</summary>
    public class StockQuantityHistory : BaseEntity
    {
        public int ProductId { get; set; }
        public int? CombinationId { get; set; }
        public int QuantityAdjustment { get; set; }
        public int StockQuantity { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class Category : BaseEntity, ILocalizedEntity, IStoreMappingSupported
    {
        public string Name { get; set; }
        public int ParentCategoryId { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool LimitedToStores { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Manufacturer : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductAttribute : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
    }

    /// <summary>An attribute attached to a product (the "ID" of the AttributesXml).</summary>
    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public bool IsRequired { get; set; }
        public int AttributeControlTypeId { get; set; }
        public AttributeControlType AttributeControlType { get => (AttributeControlType)AttributeControlTypeId; set => AttributeControlTypeId = (int)value; }
        public int DisplayOrder { get; set; }

        /// <summary>Whether the attribute's values are rows (not typed text, a date or a file).</summary>
        public bool ShouldHaveValues() => AttributeControlType is not (AttributeControlType.TextBox or AttributeControlType.MultilineTextbox
            or AttributeControlType.Datepicker or AttributeControlType.FileUpload);
    }

    public class ProductAttributeValue : BaseEntity, ILocalizedEntity
    {
        public int ProductAttributeMappingId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool PriceAdjustmentUsePercentage { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public int StockQuantity { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public decimal? OverriddenPrice { get; set; }
        public int MinStockQuantity { get; set; }
    }

    public class ProductAttributeCombinationPicture : BaseEntity
    {
        public int ProductAttributeCombinationId { get; set; }
        public int PictureId { get; set; }
    }

    public class SpecificationAttribute : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public int? SpecificationAttributeGroupId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class SpecificationAttributeOption : BaseEntity, ILocalizedEntity
    {
        public int SpecificationAttributeId { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductSpecificationAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int SpecificationAttributeOptionId { get; set; }
        public int AttributeTypeId { get; set; }
        public SpecificationAttributeType AttributeType { get => (SpecificationAttributeType)AttributeTypeId; set => AttributeTypeId = (int)value; }
        public string CustomValue { get; set; }
        public bool AllowFiltering { get; set; }
        public bool ShowOnProductPage { get; set; }
        public int DisplayOrder { get; set; }
    }
}
