/*
 * Holds the connection and sync settings for one TikTok Shop seller account as a nopCommerce
 * entity. Plain properties carry the app credentials and tokens, the shop and warehouse
 * identifiers, the listing defaults, the price and stock sync options, and the order import,
 * cancellation and tracking upload options. Three int fields, ListingModeId, ProductKeyId and
 * UnknownProductBehaviourId, hold enum values. The ListingMode, ProductKey and
 * UnknownProductBehaviour properties only cast those fields to and from their enums, so writing
 * either side changes the same field.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Domain;

/// <summary>
/// Stores a single TikTok Shop store/seller account connection.
/// </summary>
public class TikTokShopAccount : BaseEntity
{
  #region Properties

  public string Name { get; set; }
  public bool Active { get; set; }
  public int StoreId { get; set; }
  public int DisplayOrder { get; set; }

  //Partner Center / OAuth
  public string AppKey { get; set; }
  public string AppSecret { get; set; }
  public string ServiceId { get; set; }
  public bool UseUsPartnerCenter { get; set; }
  public string AccessToken { get; set; }
  /// <summary>
  /// The token expiry times are nullable and stay null until a value is assigned, so any comparison
  /// with the current time has to handle the missing case.
  /// </summary>
  public DateTime? AccessTokenExpiresOnUtc { get; set; }
  public string RefreshToken { get; set; }
  public DateTime? RefreshTokenExpiresOnUtc { get; set; }
  public string OpenId { get; set; }
  public string SellerName { get; set; }
  public string SellerBaseRegion { get; set; }
  public string GrantedScopes { get; set; }
  public string OAuthState { get; set; }
  public DateTime? OAuthStateCreatedUtc { get; set; }
  public DateTime? ConnectedOnUtc { get; set; }

  //Shop-level identifiers
  public string ShopId { get; set; }
  public string ShopCipher { get; set; }
  public string ShopCode { get; set; }
  public string ShopName { get; set; }
  public string Region { get; set; }
  public string SellerType { get; set; }

  /// <summary>
  /// TikTok product category tree version
  /// </summary>
  public string CategoryVersion { get; set; }

  //Warehouse / fulfilment
  public string WarehouseId { get; set; }
  public string WarehouseName { get; set; }

  //Listing settings
  public int ListingModeId { get; set; }
  public int ProductKeyId { get; set; }
  public string SkuPrefix { get; set; }
  public string DefaultCategoryId { get; set; }
  public string DefaultCategoryName { get; set; }
  public string DefaultBrandId { get; set; }
  public bool IncludeDescription { get; set; }
  /// <summary>
  /// Package weight and dimensions are decimals that stay zero when never set.
  /// </summary>
  public decimal DefaultPackageWeightKg { get; set; }
  public decimal DefaultPackageLengthCm { get; set; }
  public decimal DefaultPackageWidthCm { get; set; }
  public decimal DefaultPackageHeightCm { get; set; }
  public string ResponsiblePersonId { get; set; }
  public string ManufacturerId { get; set; }

  //Price & stock sync
  public bool UploadPrices { get; set; }
  public decimal PriceMarkupPercent { get; set; }
  public bool UploadQuantities { get; set; }
  public int QuantityReserve { get; set; }
  public int MaxQuantity { get; set; }
  public int DefaultQuantity { get; set; }

  //Order settings
  public bool ImportOrders { get; set; }
  /// <summary>
  /// Both order sync timestamps are nullable, so code reading them has to allow for no value having
  /// been recorded yet.
  /// </summary>
  public DateTime? ImportOrdersFromUtc { get; set; }
  public DateTime? LastOrdersSyncUtc { get; set; }
  public bool ImportFbtOrders { get; set; }
  public bool UseOneCustomerForAllOrders { get; set; }
  public string VirtualCustomerEmail { get; set; }
  public int UnknownProductBehaviourId { get; set; }

  //Cancellation settings
  public bool AcceptCancellationRequests { get; set; }
  public bool CancelOnTikTokShop { get; set; }
  public string CancellationReason { get; set; }

  // Tracking upload settings
  public bool UploadTracking { get; set; }
  public string DefaultShippingProvider { get; set; }
  public string CarrierMapping { get; set; }

  #endregion

  #region Base properties

  /// <summary>
  /// These non-nullable timestamps hold DateTime.MinValue until they are assigned.
  /// </summary>
  public DateTime CreatedOnUtc { get; set; }
  public DateTime UpdatedOnUtc { get; set; }

  #endregion

  #region Custom properties

  /// <summary>
  /// The getter casts ListingModeId without a range check, so a number with no matching member
  /// reads back as an undefined enum value instead of failing. The same holds for ProductKey and
  /// UnknownProductBehaviour below.
  /// </summary>
  public ListingMode ListingMode
  {
    get => (ListingMode)ListingModeId;
    set => ListingModeId = (int)value;
  }

  public ProductKey ProductKey
  {
    get => (ProductKey)ProductKeyId;
    set => ProductKeyId = (int)value;
  }

  public UnknownProductBehaviour UnknownProductBehaviour
  {
    get => (UnknownProductBehaviour)UnknownProductBehaviourId;
    set => UnknownProductBehaviourId = (int)value;
  }

  #endregion
}
