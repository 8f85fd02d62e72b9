// Stands in for the TikTok Shop Open API: in-memory state seeded from seed.json, the checks every signed
// call goes through (app key, timestamp, sign, access token, shop cipher), the token calls and the
// routing of signed calls to the catalog and order handlers.
using System.Globalization;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace TikTokShopApi;

/// <summary>Business codes of the stand-in; 0 is success.</summary>
public static class Codes
{
    public const int Ok = 0, InvalidAccessToken = 105001, ExpiredAccessToken = 105002, InvalidRefreshToken = 105004;
    public const int InvalidSign = 106001, InvalidCredentials = 106002, InvalidTimestamp = 106003, InvalidShopCipher = 106004;
    public const int InvalidAuthCode = 106005, InvalidGrantType = 106006, InvalidParameter = 36009004, UnknownApi = 36009404;
    public const int ProductNotFound = 12052260, ProductStatusNotAvailable = 12052901;
    public const int OrderNotFound = 21011001, AlreadyShipped = 21011006, AftersalePending = 21011007;
}

/// <summary>JSON settings: snake_case names, nulls left out.</summary>
public static class Json
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore,
        FloatParseHandling = FloatParseHandling.Decimal,
        DateParseHandling = DateParseHandling.None
    };

    public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    public static JToken From(object value) => value as JToken ?? JToken.FromObject(value, Serializer);

    public static List<T> List<T>(JToken token) => token is JArray array ? array.ToObject<List<T>>(Serializer) : [];
}

#region Seeded and stored data (public fields, written in snake_case)

public class AppInfo { public string AppKey, AppSecret, ServiceId; }

public class SellerInfo { public string OpenId, SellerName, SellerBaseRegion; public List<string> GrantedScopes; }

public class ShopInfo { public string Id, Name, Region, SellerType, Cipher, Code, Currency; }

public class Category { public string Id, ParentId, LocalName; public bool IsLeaf; public List<string> PermissionStatuses; }

public class DeliveryOption { public string Id, Name; public List<JObject> ShippingProviders; }

public class Product
{
    public string Id, Status, Title, Description, CategoryId, CategoryVersion, BrandId;
    public List<ProductImage> MainImages = [];
    public JToken PackageWeight, PackageDimensions, ProductAttributes;
    public List<Sku> Skus = [];
    public string ExternalProductId;
    public long CreateTime, UpdateTime;
    public JObject Audit;
    public JToken AuditFailedReasons;
    [JsonIgnore] public long AuditDueAt;
}

public class ProductImage { public string Uri; public List<string> Urls; }

public class Sku
{
    public string Id, SellerSku, ExternalSkuId;
    public List<JObject> SalesAttributes;
    public List<StockLevel> Inventory = [];
    public JObject Price;
    public JToken IdentifierCode;
    public JObject StatusInfo;
}

public class StockLevel { public string WarehouseId; public int Quantity; }

public class Order
{
    public string Id, Status, FulfillmentType, ShippingType, DeliveryType, DeliveryOptionId, DeliveryOptionName;
    public string ShippingProviderId, ShippingProvider, TrackingNumber, WarehouseId;
    public long? CreateTime, PaidTime, UpdateTime, CancelTime, RtsSlaTime, RequestCancelTime;
    public bool IsBuyerRequestCancel, IsSampleOrder;
    public string CancellationInitiator, CancelReason, BuyerMessage, BuyerEmail, UserId;
    public List<JObject> Packages = [];
    public JObject Payment, RecipientAddress;
    public List<LineItem> LineItems = [];
    public int? CreatedMinutesAgo, UpdatedMinutesAgo;
}

public class LineItem
{
    public string Id, SkuId, ProductId, ProductName, SkuName, SkuImage, SellerSku, DisplayStatus, PackageStatus, PackageId;
    public string OriginalPrice, SalePrice, SellerDiscount, PlatformDiscount, Currency, CancelReason, CancelUser;
    public string TrackingNumber, ShippingProviderId, ShippingProviderName;
    public long? RtsTime;
    public int? Quantity;
}

public class Package { public string Id, OrderId, Status, TrackingNumber, ShippingProviderId, ShippingProviderName; public List<string> LineItemIds = []; }

public class Cancellation
{
    public string CancelId, OrderId, CancelType, CancelStatus, Role, CancelReason, CancelReasonText;
    public long? CreateTime, UpdateTime;
    public List<JObject> SellerNextActionResponse, CancelLineItems;
    public bool ShouldReplenishStock;
    public int? CreatedMinutesAgo;
}

public class StoredImage { public string Uri, Url, UseCase, ContentType; public int Width, Height; public byte[] Bytes; }

public class SeedData
{
    public AppInfo App;
    public SellerInfo Seller;
    public ShopInfo Shop;
    public List<JObject> Warehouses = [], Brands = [];
    public List<Category> Categories = [];
    public Dictionary<string, List<JObject>> Attributes = [];
    public Dictionary<string, JObject> Rules = [];
    public List<DeliveryOption> DeliveryOptions = [];
    public List<string> CancelReasons = [];
    public List<Product> Products = [];
    public List<Order> Orders = [];
    public List<Cancellation> Cancellations = [];
}

#endregion

public partial class ShopState
{
    public SeedData Seed;
    public readonly Dictionary<string, StoredImage> Images = new(StringComparer.Ordinal);
    private readonly IConfiguration _settings;
    private readonly Dictionary<string, long> _authCodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _refreshTokens = new(StringComparer.Ordinal);
    private readonly List<Product> _products = [];
    private readonly List<Order> _orders = [];
    private readonly Dictionary<string, Package> _packages = new(StringComparer.Ordinal);
    private readonly List<Cancellation> _cancellations = [];
    private readonly Dictionary<string, string> _idempotency = new(StringComparer.Ordinal);
    private long _nextId = 1731000000000000001;

    private ShopState(IConfiguration settings) => _settings = settings;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private string NewId() => (_nextId++).ToString(CultureInfo.InvariantCulture);

    private static string RandomToken(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private long Setting(string key, long fallback) => long.TryParse(_settings[key], out var value) ? value : fallback;

    private static ApiResult Ok(object data = null) => new(Codes.Ok, "Success", data ?? new JObject());

    private static ApiResult Fail(int code, string message, int status = 200) => new(code, message, null, status);

    public static ShopState Load(string seedPath, IConfiguration settings)
    {
        var state = new ShopState(settings) { Seed = JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(seedPath), Json.Settings) };
        var now = Now;
        foreach (var product in state.Seed.Products)
        {
            product.CreateTime = product.CreateTime > 0 ? product.CreateTime : now - 30 * 86400;
            product.UpdateTime = product.UpdateTime > 0 ? product.UpdateTime : product.CreateTime;
            product.Audit ??= new JObject { ["status"] = "APPROVED" };
            state._products.Add(product);
        }

        state.Seed.Orders.ForEach(order => state.AddSeedOrder(order, now));
        state.Seed.Cancellations.ForEach(cancellation => state.AddSeedCancellation(cancellation, now));
        return state;
    }

    #region Authorization

    public string IssueAuthCode(string serviceId)
    {
        if (!string.Equals(serviceId, Seed.App.ServiceId, StringComparison.Ordinal))
            return null;

        var code = RandomToken("TTSAUTH_");
        _authCodes[code] = Now + Setting("AuthCodeLifetimeSeconds", 600);
        return code;
    }

    /// <summary>Token get (grant authorized_code + auth_code) and refresh (grant refresh_token + refresh_token).</summary>
    public ApiResult Token(Dictionary<string, string> query, bool refresh)
    {
        string Value(string key) => query.GetValueOrDefault(key) is { Length: > 0 } value ? value : null;

        if (Value("app_key") != Seed.App.AppKey || Value("app_secret") != Seed.App.AppSecret)
            return Fail(Codes.InvalidCredentials, "Invalid app_key or app_secret.");

        var grantType = Value("grant_type");
        var refreshExpiry = Now + Setting("RefreshTokenLifetimeSeconds", 31536000);
        if (refresh)
        {
            if (grantType != "refresh_token")
                return Fail(Codes.InvalidGrantType, "grant_type must be refresh_token.");

            var oldToken = Value("refresh_token") ?? string.Empty;
            if (!_refreshTokens.TryGetValue(oldToken, out refreshExpiry) || refreshExpiry <= Now)
                return Fail(Codes.InvalidRefreshToken, "The refresh token is invalid or expired. Authorize the app again.");

            //rotation: the old refresh token is spent, the new one keeps the original expiry
            _refreshTokens.Remove(oldToken);
        }
        else
        {
            if (grantType != "authorized_code")
                return Fail(Codes.InvalidGrantType, "grant_type must be authorized_code.");

            var code = Value("auth_code") ?? string.Empty;
            if (!_authCodes.Remove(code, out var codeExpiry) || codeExpiry <= Now)
                return Fail(Codes.InvalidAuthCode, "The authorization code is invalid, used or expired.");
        }

        var accessToken = RandomToken("TTSACC_");
        var refreshToken = RandomToken("TTSREF_");
        var accessExpiry = Now + Setting("AccessTokenLifetimeSeconds", 604800);
        _accessTokens[accessToken] = accessExpiry;
        _refreshTokens[refreshToken] = refreshExpiry;

        return Ok(new
        {
            access_token = accessToken, access_token_expire_in = accessExpiry, refresh_token = refreshToken, refresh_token_expire_in = refreshExpiry,
            open_id = Seed.Seller.OpenId, seller_name = Seed.Seller.SellerName, seller_base_region = Seed.Seller.SellerBaseRegion,
            user_type = 0, granted_scopes = Seed.Seller.GrantedScopes
        });
    }

    /// <summary>Checks done on every signed call; null when the call may go on.</summary>
    private ApiResult Verify(ApiRequest request, bool authorizedShopsCall)
    {
        if (request.Query.GetValueOrDefault("app_key") != Seed.App.AppKey)
            return Fail(Codes.InvalidCredentials, "Invalid app_key.");

        if (!long.TryParse(request.Query.GetValueOrDefault("timestamp"), out var timestamp) || Math.Abs(Now - timestamp) > Setting("TimestampToleranceSeconds", 300))
            return Fail(Codes.InvalidTimestamp, "Invalid or expired timestamp.");

        if (!SignatureVerifier.Verify(Seed.App.AppSecret, request, request.Query.GetValueOrDefault("sign")))
            return Fail(Codes.InvalidSign, "Invalid sign.");

        if (string.IsNullOrEmpty(request.AccessToken) || !_accessTokens.TryGetValue(request.AccessToken, out var expiry))
            return Fail(Codes.InvalidAccessToken, "Invalid access token (x-tts-access-token).");

        if (expiry <= Now)
            return Fail(Codes.ExpiredAccessToken, "Access token expired.");

        if (request.Query.TryGetValue("shop_cipher", out var cipher) ? cipher != Seed.Shop.Cipher : !authorizedShopsCall)
            return Fail(Codes.InvalidShopCipher, "Invalid or missing shop_cipher.");

        return null;
    }

    #endregion

    #region Dispatch

    public ApiResult Handle(ApiRequest r)
    {
        var s = r.Segments;
        var error = Verify(r, r.IsMultipart || r.Method == "GET" && s.Length == 0 && !r.Query.ContainsKey("shop_cipher"));
        if (error != null)
        {
            r.Call = "(rejected)";
            return error;
        }

        if (r.JsonInvalid)
            return Fail(Codes.InvalidParameter, "The body is not valid JSON.");

        ApiResult Call(string name, Func<ApiResult> handler)
        {
            r.Call = name;
            return handler();
        }

        switch (r.Method, s)
        {
            case ("GET", []): return GetRoot(r);
            case ("GET", [var id]): return Call("GetProduct", () => GetProduct(id));
            case ("GET", ["package_detail", var id]): return Call("GetPackageDetail", () => GetPackageDetail(id));
            case ("GET", [var id, "rules"]): return Call("GetCategoryRules", () => GetCategoryRules(id));
            case ("GET", [var id, "attributes"]): return Call("GetCategoryAttributes", () => GetCategoryAttributes(id));
            case ("GET", [var id, "shipping_providers"]): return Call("GetShippingProviders", () => GetShippingProviders(id));
            case ("GET", [var id, "aftersale_eligibility"]): return Call("GetAftersaleEligibility", () => GetAftersaleEligibility(id));
            case ("POST", []): return PostRoot(r, Call);
            case ("POST", ["activate"]): return Call("ActivateProducts", () => SetProductsActive(r.Json, true));
            case ("POST", ["deactivate"]): return Call("DeactivateProducts", () => SetProductsActive(r.Json, false));
            case ("POST", [var id, "prices", "update"]): return Call("UpdatePrices", () => UpdatePrices(id, r.Json));
            case ("POST", [var id, "inventory", "update"]): return Call("UpdateInventory", () => UpdateInventory(id, r.Json));
            case ("POST", ["packages", var id, "ship"]): return Call("ShipPackage", () => ShipPackage(id, r.Json));
            case ("POST", [var id, "ship"]): return Call("MarkPackageAsShipped", () => MarkPackageAsShipped(id, r.Json));
            case ("POST", [var id, "approve"]): return Call("ApproveCancellation", () => ApproveCancellation(id));
            case ("PUT", [var id]): return Call("EditProduct", () => SaveProduct(r.Json, id));
        }

        return Fail(Codes.UnknownApi, $"No API answers {r.Method} {r.RawPath}.", 404);
    }

    /// <summary>
    /// GET "/": authorized shops (no shop_cipher), order detail (order ids), brands (brand keys), categories
    /// (category keys); with only the common parameters the prerequisites and warehouse calls (and a
    /// categories call without a version) cannot be told apart, so one object carries the fields of all of them.
    /// </summary>
    private ApiResult GetRoot(ApiRequest r)
    {
        if (!r.Query.ContainsKey("shop_cipher"))
        {
            r.Call = "GetAuthorizedShops";
            var shop = Seed.Shop;
            return Ok(new { shops = new[] { new { id = shop.Id, name = shop.Name, region = shop.Region, seller_type = shop.SellerType, cipher = shop.Cipher, code = shop.Code } } });
        }

        var orderIds = r.Q("ids");
        if (orderIds != null)
        {
            r.Call = "GetOrders";
            return GetOrders(orderIds);
        }

        if (r.HasQuery("brand_name", "category_id", "page_size"))
        {
            r.Call = "GetBrands";
            return GetBrands(r);
        }

        if (r.HasQuery("category_version", "locale", "keyword"))
        {
            r.Call = "GetCategories";
            return GetCategories(r.Q("keyword"));
        }

        r.Call = "CheckListingPrerequisites/GetWarehouses/GetCategories";
        var data = (JObject)Json.From(GetPrerequisites().Data);
        data.Merge(Json.From(new { warehouses = Seed.Warehouses }));
        data.Merge(Json.From(GetCategories(null).Data));
        return Ok(data);
    }

    /// <summary>POST "/": image upload (multipart), product create, seller cancel, cancellation search, order search, product search.</summary>
    private ApiResult PostRoot(ApiRequest r, Func<string, Func<ApiResult>, ApiResult> call)
    {
        var body = r.Json;
        bool Has(params string[] keys) => keys.Any(key => body[key] != null);

        // Unlike the real Open API, which gives each of these calls its own path, this stub picks
        // the call from the request alone, in this order: a multipart body, then which body keys
        // are set, then which query keys or values are present. A body that carries keys of two
        // calls goes to the first match, and a body with none of the keys is treated as a product
        // search.
        if (r.IsMultipart)
            return call("UploadImage", () => UploadImage(r));
        if (Has("save_mode", "title", "category_id", "skus", "main_images"))
            return call("CreateProduct", () => SaveProduct(body, null));
        if (Has("order_id"))
            return call("CancelOrder", () => CancelOrder(body));
        if (Has("cancel_types", "cancel_status", "order_ids") || r.Query.ContainsValue("SELLER"))
            return call("SearchCancellations", () => SearchCancellations(body));
        if (Has("order_status", "update_time_ge", "update_time_lt", "create_time_ge", "create_time_lt", "shipping_type")
            || r.Query.Keys.Any(key => key.StartsWith("sort_", StringComparison.Ordinal)))
            return call("SearchOrders", () => SearchOrders(body, r));
        return call("SearchProducts", () => SearchProducts(body, r));
    }

    #endregion

    #region Paging

    private static string PageToken(int offset) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("offset:" + offset));

    /// <summary>Reads page size and page token; null error when valid.</summary>
    private static (int Offset, int Size, ApiResult Error) Page(ApiRequest r, int defaultSize)
    {
        var size = defaultSize;
        var sizeText = r.Q("page_size");
        if (sizeText != null && (!int.TryParse(sizeText, out size) || size < 1 || size > 100))
            return (0, 0, Fail(Codes.InvalidParameter, "page_size must be between 1 and 100."));

        var token = r.Q("page_token");
        if (token == null)
            return (0, size, null);

        try
        {
            var text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            if (text.StartsWith("offset:", StringComparison.Ordinal) && int.TryParse(text[7..], out var offset) && offset >= 0)
                return (offset, size, null);
        }
        catch (FormatException)
        {
        }

        return (0, 0, Fail(Codes.InvalidParameter, "Invalid page_token."));
    }

    private static (List<T> Items, string NextPageToken) Slice<T>(IList<T> items, int offset, int size) =>
        (items.Skip(offset).Take(size).ToList(), offset + size < items.Count ? PageToken(offset + size) : string.Empty);

    #endregion
}
