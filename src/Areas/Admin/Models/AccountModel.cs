/*
 * Carries one marketplace shop account between the admin code and its edit and list views. It
 * holds every editable setting alongside status values that are only shown. The constructor fills
 * only the seven choice lists. On a new instance those lists are empty but never null, while
 * strings stay null, numbers zero, bools false and dates null until a caller sets them. Each
 * setting paired with an Available list binds to the Value of the item the user picks. Nothing in
 * this class fills the lists, so any code that renders the form must add their items first. Being
 * derived from BaseNopEntityModel, it also carries the entity Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>
/// Represents a TikTokShop shop account model
/// </summary>
public record AccountModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Collection expressions that target IList&lt;SelectListItem&gt; create empty, mutable List
    /// instances, so callers can add items straight away without a null check.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = [];
        AvailableShops = [];
        AvailableCategoryVersions = [];
        AvailableWarehouses = [];
        AvailableListingModes = [];
        AvailableProductKeys = [];
        AvailableUnknownProductBehaviours = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    /// <summary>
    /// Choices for StoreId; each item's Value must be an integer string, or the posted pick cannot
    /// bind into the int property.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    //Auth
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AppKey")]
    public string AppKey { get; set; }

    /// <summary>
    /// DataType.Password makes the default editor render a password input, and NoTrim stops
    /// nopCommerce's binder from trimming surrounding spaces, so the secret arrives exactly as
    /// typed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AppSecret")]
    [DataType(DataType.Password), NoTrim]
    public string AppSecret { get; set; }
    /// <summary>
    /// Set separately from AppSecret, since nothing here derives it, so code that fills or clears
    /// the secret must keep this flag in step.
    /// </summary>
    public bool HasAppSecret { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ServiceId")]
    public string ServiceId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UseUsPartnerCenter")]
    public bool UseUsPartnerCenter { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CallbackUrl")]
    public string CallbackUrl { get; set; }
    /// <summary>
    /// A plain flag beside CallbackUrl, not computed from it; it keeps whatever value the caller
    /// set, even if the URL is changed afterwards.
    /// </summary>
    public bool CallbackUrlIsHttps { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ConnectionState")]
    public string ConnectionState { get; set; }
    /// <summary>
    /// ConnectionStateCss, IsAuthorized and IsConnected have no display attribute and no link to
    /// ConnectionState in this class, so the caller must set all four together for them to agree.
    /// </summary>
    public string ConnectionStateCss { get; set; }
    public bool IsAuthorized { get; set; }
    public bool IsConnected { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerName")]
    public string SellerName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerBaseRegion")]
    public string SellerBaseRegion { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.GrantedScopes")]
    public string GrantedScopes { get; set; }

    /// <summary>
    /// These three dates are nullable, so an account that is not connected yet can leave them null
    /// instead of holding a placeholder date; any time zone conversion has to happen outside this
    /// class.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ConnectedOn")]
    public DateTime? ConnectedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AccessTokenExpiresOn")]
    public DateTime? AccessTokenExpiresOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.RefreshTokenExpiresOn")]
    public DateTime? RefreshTokenExpiresOn { get; set; }

    /// <summary>
    /// NoTrim keeps the pasted code exactly as entered; without it the binder would strip
    /// surrounding whitespace before the value reaches this property.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AuthorizationCode")]
    [NoTrim]
    public string AuthorizationCode { get; set; }

    //Identity
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopId")]
    public string ShopId { get; set; }
    /// <summary>
    /// Choices for ShopId; unlike the int-keyed pickers, ShopId is a string, so the picked Value
    /// binds as is with no parsing.
    /// </summary>
    public IList<SelectListItem> AvailableShops { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopName")]
    public string ShopName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ShopCode")]
    public string ShopCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.Region")]
    public string Region { get; set; }
    /// <summary>
    /// RegionName and RegionCurrency carry no display attribute and are not tied to Region here;
    /// they hold whatever text the caller supplies for display.
    /// </summary>
    public string RegionName { get; set; }
    public string RegionCurrency { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SellerType")]
    public string SellerType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CategoryVersion")]
    public string CategoryVersion { get; set; }
    public IList<SelectListItem> AvailableCategoryVersions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.WarehouseId")]
    public string WarehouseId { get; set; }
    public IList<SelectListItem> AvailableWarehouses { get; set; }

    //ListingMode
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ListingMode")]
    public int ListingModeId { get; set; }
    /// <summary>
    /// ListingModeId, ProductKeyId and UnknownProductBehaviourId bind to int properties, so every
    /// option Value must be an integer string. An unparseable value leaves the id at zero and adds
    /// a model state error.
    /// </summary>
    public IList<SelectListItem> AvailableListingModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.SkuPrefix")]
    public string SkuPrefix { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultCategoryId")]
    public string DefaultCategoryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultCategoryName")]
    public string DefaultCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultBrandId")]
    public string DefaultBrandId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.IncludeDescription")]
    public bool IncludeDescription { get; set; }

    /// <summary>
    /// The package defaults are decimals that start at zero. No validation attributes are declared
    /// on them here, so zero or negative entries pass through this model unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageWeightKg")]
    public decimal DefaultPackageWeightKg { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageLengthCm")]
    public decimal DefaultPackageLengthCm { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageWidthCm")]
    public decimal DefaultPackageWidthCm { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultPackageHeightCm")]
    public decimal DefaultPackageHeightCm { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ResponsiblePersonId")]
    public string ResponsiblePersonId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ManufacturerId")]
    public string ManufacturerId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    /// <summary>
    /// Decimal keeps the entered markup exact, without binary floating-point rounding; how it is
    /// applied to prices is decided outside this class.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadQuantities")]
    public bool UploadQuantities { get; set; }

    /// <summary>
    /// QuantityReserve, MaxQuantity and DefaultQuantity are plain ints with no range attributes
    /// here, so zero is both the unset default and an accepted posted value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.QuantityReserve")]
    public int QuantityReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.MaxQuantity")]
    public int MaxQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultQuantity")]
    public int DefaultQuantity { get; set; }

    //Orders
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// UIHint selects the DateTimeNullable editor template, which matches the nullable property, so
    /// an empty field binds as null rather than failing to parse.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportOrdersFrom"), UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// Has no editor hint, unlike ImportOrdersFrom above, and holds whatever sync time the caller
    /// supplies for display.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.ImportFbtOrders")]
    public bool ImportFbtOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UseOneCustomerForAllOrders")]
    public bool UseOneCustomerForAllOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    /// <summary>
    /// Choices for UnknownProductBehaviourId, filled by the caller like the other lists.
    /// </summary>
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.AcceptCancellationRequests")]
    public bool AcceptCancellationRequests { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CancelOnTikTokShop")]
    public bool CancelOnTikTokShop { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CancellationReason")]
    public string CancellationReason { get; set; }

    //Shipping
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.UploadTracking")]
    public bool UploadTracking { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.DefaultShippingProvider")]
    public string DefaultShippingProvider { get; set; }

    /// <summary>
    /// Free text stored as a single string; this model neither parses nor checks its format.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; }

    //List helpers
    public string StoreName { get; set; }
    /// <summary>
    /// StoreName, ShopDisplay, ListingMode and ListingCounts carry no display attribute and serve
    /// list rows. ListingMode is text, separate from the numeric ListingModeId that the form binds.
    /// </summary>
    public string ShopDisplay { get; set; }
    public string ListingMode { get; set; }
    public string ListingCounts { get; set; }

    #endregion
}
