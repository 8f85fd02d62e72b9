/*
 * Turns a nopCommerce product, with its attribute combinations, pictures and specifications, into
 * a TikTok Shop create or edit request and checks it against region and category rules.
 * PrepareProductAsync drives the whole build. It reads localized texts, then derives the title,
 * package weight and dimensions, category rule errors, product properties, sales properties for
 * variant products, and a price, quantity and identifier code for each SKU row. Problems are
 * gathered as errors, warnings or a skip reason on the returned TikTokShopProductData instead of
 * being thrown. GetImagesAsync is called on its own, reusing stored image URIs or uploading
 * pictures, and PrepareProductAsync only takes the finished list from context.Images. The static
 * helpers need no instance and work only on their arguments.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// TikTok Shop listing data builder
/// </summary>
public class TikTokShopListingBuilder
{
    #region Fields

    /// <summary>
    /// Currency service
    /// </summary>
    protected readonly ICurrencyService _currencyService;

    /// <summary>
    /// Localization service
    /// </summary>
    protected readonly ILocalizationService _localizationService;

    /// <summary>
    /// Manufacturer service
    /// </summary>
    protected readonly IManufacturerService _manufacturerService;

    /// <summary>
    /// Measure service
    /// </summary>
    protected readonly IMeasureService _measureService;

    /// <summary>
    /// Picture service
    /// </summary>
    protected readonly IPictureService _pictureService;

    /// <summary>
    /// Product attribute parser
    /// </summary>
    protected readonly IProductAttributeParser _productAttributeParser;

    /// <summary>
    /// Product attribute service
    /// </summary>
    protected readonly IProductAttributeService _productAttributeService;

    /// <summary>
    /// Product service
    /// </summary>
    protected readonly IProductService _productService;

    /// <summary>
    /// Specification attribute service
    /// </summary>
    protected readonly ISpecificationAttributeService _specificationAttributeService;

    /// <summary>
    /// TikTok Shop HTTP client
    /// </summary>
    protected readonly TikTokShopHttpClient _httpClient;

    /// <summary>
    /// TikTok Shop listing service
    /// </summary>
    protected readonly TikTokShopListingService _listingService;

    /// <summary>
    /// TikTok Shop log service
    /// </summary>
    protected readonly TikTokShopLogService _logService;

    #endregion


    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="currencyService">Currency service</param>
    /// <param name="localizationService">Localization service</param>
    /// <param name="manufacturerService">Manufacturer service</param>
    /// <param name="measureService">Measure service</param>
    /// <param name="pictureService">Picture service</param>
    /// <param name="productAttributeParser">Product attribute parser</param>
    /// <param name="productAttributeService">Product attribute service</param>
    /// <param name="productService">Product service</param>
    /// <param name="specificationAttributeService">Specification attribute service</param>
    /// <param name="httpClient">TikTok Shop HTTP client</param>
    /// <param name="listingService">TikTok Shop listing service</param>
    /// <param name="logService">TikTok Shop log service</param>
    public TikTokShopListingBuilder(ICurrencyService currencyService, ILocalizationService localizationService, IManufacturerService manufacturerService, IMeasureService measureService, IPictureService pictureService, IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService, IProductService productService, ISpecificationAttributeService specificationAttributeService, TikTokShopHttpClient httpClient, TikTokShopListingService listingService, TikTokShopLogService logService)
    {
        // The constructor only stores its dependencies; no call is made here, so each service is
        // first used when a builder method needs it.
        _currencyService = currencyService;
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _measureService = measureService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _specificationAttributeService = specificationAttributeService;
        _httpClient = httpClient;
        _listingService = listingService;
        _logService = logService;
    }

    #endregion


    #region Utilities

    /// <summary>
    /// Get plain text from HTML
    /// </summary>
    /// <param name="html">HTML</param>
    /// <returns>Text</returns>
    protected static string StripHtml(string html)
    {
        // Null, empty or whitespace-only input gives an empty string rather than null, so callers
        // can test the result with IsNullOrEmpty.
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Block-closing tags and line breaks become spaces before the other tags are removed, so
        // words from separate paragraphs don't run together. Entities are decoded between the two
        // passes. For example "<p>a</p><p>b</p>" becomes "a  b"; runs of spaces are trimmed only
        // at the ends and are not collapsed.
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<br\\s*/?>|</p>|</div>|</li>|</tr>|</h[1-6]>", " ")), "<[^>]+>", " ").Trim();
    }

    /// <summary>
    /// Cut text
    /// </summary>
    /// <param name="text">Text</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>Text</returns>
    protected static string Cut(string text, int maxLength)
    {
        // Null stays null and empty stays empty, so callers must handle a null result when they
        // pass null.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        // TrimEnd runs after the cut, so the result can be shorter than maxLength when the cut
        // ends in whitespace. The length is counted in UTF-16 characters, and for HTML the tags
        // count as well.
        return text[..maxLength].TrimEnd();
    }

    /// <summary>
    /// Get product key value
    /// </summary>
    /// <param name="productKey">Product key</param>
    /// <param name="product">Product</param>
    /// <returns>Value</returns>
    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        // Any key value other than Id, Gtin or ManufacturerPartNumber falls back to the product
        // SKU.
        var value = productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        };

        // A missing field gives an empty string, which GetSku reads as "no key value".
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Get combination key value
    /// </summary>
    /// <param name="productKey">Product key</param>
    /// <param name="combination">Combination</param>
    /// <returns>Value</returns>
    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        // A combination has no Id key here, so with ProductKey.Id the value is empty and GetSku
        // falls back to the parent SKU plus the combination id.
        var value = productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null
        };

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Convert value to centimeters
    /// </summary>
    /// <param name="value">Value</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Value</returns>
    protected virtual async Task<decimal> ConvertToCentimetersAsync(decimal value, IList<string> warnings)
    {
        // Zero or negative sizes return 0, which GetPackageDimensionsAsync reads as a missing
        // dimension.
        if (value <= 0)
            return 0;

        // The first measure found among these keywords is used. The value is converted from the
        // primary dimension into that unit and then scaled to centimeters. For example, 10 primary
        // inches with a millimetre measure present give 254 mm, and 254 × 0.1 = 25.4 cm.
        foreach (var (keyword, factor) in new[] { ("millimetre", 0.1M), ("centimetre", 1M), ("inch", 2.54M) })
        {
            var measureDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync(keyword);
            if (measureDimension is not null)
                return await _measureService.ConvertFromPrimaryMeasureDimensionAsync(value, measureDimension) * factor;
        }

        // This runs once for each dimension that can't be converted, so one product can get the
        // same warning up to three times.
        warnings.Add("Dimension measure unit cannot be converted to centimeters. Package dimensions are used without conversion.");

        //return value without conversation
        return value;
    }

    #endregion


    #region Utilities

    /// <summary>
    /// Get identifier code type
    /// </summary>
    /// <param name="gtin">GTIN</param>
    /// <returns>Type</returns>
    public static IdentifierCode GetIdentifierCode(string gtin)
    {
        // Null or blank input means no identifier code, and the SKU is then sent without one.
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        // Separators such as spaces and dashes are removed first, so "0 12345 67890 5" becomes the
        // 12-digit "012345678905".
        var code = new string(gtin.Where(char.IsLetterOrDigit).ToArray());
        // Any letter left after cleaning rejects the code.
        if (code.Length == 0 || !code.All(char.IsDigit))
            return null;

        // The type is chosen only by the digit count: 12 gives UPC, 8 or 13 gives EAN, 14 gives
        // GTIN. Any other length gives no code, and no check digit is verified.
        var type = code.Length switch
        {
            12 => "UPC",
            8 or 13 => "EAN",
            14 => "GTIN",
            _ => null
        };

        // The code that is returned is the cleaned digit string, not the original input.
        return type is null ? null : new() { Code = code, Type = type };
    }

    /// <summary>
    /// Compare identifiers
    /// </summary>
    /// <param name="first">First</param>
    /// <param name="second">Second</param>
    /// <returns>Result</returns>
    public static bool IsSameIdentifier(string first, string second)
    {
        // Blank values never match. Leading zeros are ignored on both sides, so a 12-digit UPC and
        // the same code padded to 13 digits, such as "012345678905" and "0012345678905", count as
        // one identifier.
        return !string.IsNullOrWhiteSpace(first) &&
            !string.IsNullOrWhiteSpace(second) &&
            string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Format price
    /// </summary>
    /// <param name="price">Price</param>
    /// <param name="decimals">Decimals</param>
    /// <returns>Value</returns>
    public static string FormatPrice(decimal price, int decimals)
    {
        // Uses invariant culture and a fixed number of decimals, so 12.5 with 2 decimals gives
        // "12.50". With 0 decimals the "0" format rounds, so 12.5 gives "13".
        return price.ToString(decimals > 0 ? "0." + new string('0', decimals) : "0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compute listing data
    /// </summary>
    /// <param name="request">Request</param>
    /// <returns>Hash</returns>
    public static string ComputeDataHash(CreateProductRequest request)
    {
        // Serializes with the HTTP client's own settings, so the hash covers the same JSON
        // property names that are sent to TikTok Shop.
        var token = JObject.FromObject(request, JsonSerializer.Create(TikTokShopHttpClient.SerializerSettings));
        // save_mode and the SKU ids, price and inventory are removed before hashing. As a result,
        // price and stock changes or a new TikTok SKU id leave the hash unchanged, while content
        // changes such as title, attributes or images change it.
        token.Remove("save_mode");

        if (token["skus"] is JArray skus)
            foreach (var sku in skus.OfType<JObject>())
            {
                sku.Remove("id");
                sku.Remove("external_sku_id");
                sku.Remove("price");
                sku.Remove("inventory");
            }

        // The hash needs a fixed property order and no whitespace, so the compact JSON text is
        // hashed as UTF-8 and the digest is returned as uppercase hex.
        var json = token.ToString(Formatting.None);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Validate SKU
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="sku">SKU</param>
    /// <returns>Error</returns>
    public static string ValidateSku(TikTokShopAccount account, string sku)
    {
        // Returns an error message, or null when the SKU is acceptable.
        if (string.IsNullOrEmpty(sku))
            return "SKU is empty.";

        // The region is matched case-insensitively against the strict list.
        if (TikTokShopDefaults.StrictSkuRegions.Contains(account.Region, StringComparer.InvariantCultureIgnoreCase))
        {
            // Strict regions need a length between the minimum and maximum, with ASCII letters and
            // digits only, so a dash, underscore or accented letter fails here.
            return sku.Length < TikTokShopDefaults.MinStrictSkuLength || sku.Length > TikTokShopDefaults.MaxSkuLength || !Regex.IsMatch(sku, @"^[a-zA-Z0-9]+$")
                ? $"SKU '{sku}' is invalid for TikTok Shop region {account.Region}. It must contain {TikTokShopDefaults.MinStrictSkuLength}-{TikTokShopDefaults.MaxSkuLength} latin characters or digits."
                : null;
        }

        // Other regions only limit the length and forbid any whitespace; punctuation is allowed.
        return sku.Length > TikTokShopDefaults.MaxSkuLength || sku.Any(char.IsWhiteSpace)
            ? $"SKU '{sku}' is too long or contains whitespaces. Maximum length is {TikTokShopDefaults.MaxSkuLength}."
            : null;
    }

    /// <summary>
    /// Get maximum SKU count
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>Count</returns>
    public static int GetMaxSkus(TikTokShopAccount account)
    {
        // Regions not on the large list get the smaller SKU limit.
        return TikTokShopDefaults.LargeSkuRegions.Contains(account.Region, StringComparer.InvariantCultureIgnoreCase)
            ? TikTokShopDefaults.MaxSkusLarge
            : TikTokShopDefaults.MaxSkusSmall;
    }

    #endregion


    #region Methods

    /// <summary>
    /// Get seller SKU
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="parentSku">Parent SKU</param>
    /// <returns>SKU</returns>
    public virtual string GetSku(TikTokShopAccount account, Product product, ProductAttributeCombination combination = null, string parentSku = null)
    {
        // A null prefix counts as empty; the prefix is trimmed but is not validated here.
        var prefix = account.SkuPrefix?.Trim() ?? string.Empty;

        if (combination is null)
        {
            var productValue = GetProductKeyValue(account.ProductKey, product);
            // When the product has no value for the chosen key, the result is empty and no prefix
            // is added, so the caller can spot a missing SKU.
            return string.IsNullOrEmpty(productValue) ? string.Empty : prefix + productValue;
        }

        var value = GetCombinationKeyValue(account.ProductKey, combination);

        // For a combination, its own key value with the prefix wins. For example, prefix "TT-" and
        // combination SKU "ABC-RED" give "TT-ABC-RED".
        if (!string.IsNullOrEmpty(value))
            return prefix + value;

        // The fallback builds on the parent SKU, which already carries the prefix, and adds the
        // combination id, so "TT-ABC" and combination 17 give "TT-ABC-17". With no parent SKU the
        // result is empty.
        return !string.IsNullOrEmpty(parentSku)
            ? $"{parentSku}-{combination.Id}"
            : string.Empty;
    }

    /// <summary>
    /// Check whether product is available
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Result</returns>
    public virtual bool IsAvailable(Product product)
    {
        // Deleted, unpublished or not-purchasable products, and a null product, count as
        // unavailable, and GetQuantityAsync then reports zero stock.
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var date = DateTime.UtcNow;
        // Availability dates are compared with the current UTC time. A start date in the future
        // blocks the product, and the end moment itself still counts as available.
        if (product.AvailableStartDateTimeUtc.HasValue && product.AvailableStartDateTimeUtc.Value > date)
            return false;

        return !product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= date;
    }

    /// <summary>
    /// Get price
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="region">Region</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <returns>Value</returns>
    public virtual async Task<(decimal? price, string error)> GetPriceAsync(TikTokShopAccount account, TikTokShopRegionInfo region, Product product, ProductAttributeCombination combination)
    {
        // Starts from the product's base price in the primary store currency.
        var price = product.Price;

        // An overridden combination price replaces the base price and all attribute adjustments.
        if (combination?.OverriddenPrice is not null)
            price = combination.OverriddenPrice.Value;
        else if (!string.IsNullOrEmpty(combination?.AttributesXml))
        {
            var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
            // Percentage adjustments are taken from the base product price, not from the running
            // total. For example, a base of 100 with +10 and +5% gives 100 + 10 + 5 = 115.
            foreach (var value in values)
                price += value.PriceAdjustmentUsePercentage
                    ? product.Price * value.PriceAdjustment / 100M
                    : value.PriceAdjustment;
        }

        // The account markup is applied before currency conversion. For example, 115 with a 20%
        // markup gives 138; a negative markup lowers the price.
        price *= 1 + account.PriceMarkupPercent / 100M;

        var currency = await _currencyService.GetCurrencyByCodeAsync(region.CurrencyCode);
        // An unconfigured region currency stops pricing for this row with an error instead of
        // sending a price in the wrong currency.
        if (currency is null)
            return (null, $"Currency {region.CurrencyCode} is not configured.");

        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);
        // Rounds to the region's decimal places, with midpoints away from zero, so 10.005 with 2
        // decimals gives 10.01.
        price = Math.Round(price, region.PriceDecimals, MidpointRounding.AwayFromZero);

        // The region minimum always applies. The maximum applies only when it is positive, so a
        // MaxPrice of 0 means there is no upper limit.
        if (price < region.MinPrice || region.MaxPrice > 0 && price > region.MaxPrice)
        {
            var range = region.MaxPrice <= 0
                ? $"at least {FormatPrice(region.MinPrice, region.PriceDecimals)}"
                : $"{FormatPrice(region.MinPrice, region.PriceDecimals)} - {FormatPrice(region.MaxPrice, region.PriceDecimals)}";

            return (null, $"Converted price {FormatPrice(price, region.PriceDecimals)} {region.CurrencyCode} is invalid for TikTok Shop region {region.Code}. Valid range: {range} {region.CurrencyCode}.");
        }

        return (price, null);
    }
    /// <summary>
    /// Get quantity
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="isCombinationRow">Combination row flag</param>
    /// <returns>Value</returns>
    public virtual async Task<int> GetQuantityAsync(TikTokShopAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        // A combination row without its combination gets zero quantity rather than the product's
        // stock.
        if (!IsAvailable(product) || (isCombinationRow && combination is null))
            return 0;

        // Tracked stock sums the product's warehouses, attribute stock reads the combination, and
        // untracked products use the account's default quantity.
        var quantity = product.ManageInventoryMethod switch
        {
            Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultQuantity
        };

        // A negative reserve counts as zero. For example, a stock of 50 with a reserve of 5 gives
        // 45.
        quantity -= Math.Max(0, account.QuantityReserve);

        // A MaxQuantity of zero or less means no account cap; otherwise 45 with a cap of 30 gives
        // 30.
        if (account.MaxQuantity > 0)
            quantity = Math.Min(quantity, account.MaxQuantity);

        // Clamping also turns any negative value left after the reserve into 0.
        return Math.Clamp(quantity, 0, TikTokShopDefaults.MaxQuantity);
    }
    /// <summary>
    /// Get texts
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="store">Store</param>
    /// <returns>Name, short description and full description</returns>
    public virtual async Task<(string name, string shortDescription, string fullDescription)> GetTextsAsync(Product product, Store store)
    {
        // A missing store or a language id of 0 returns the raw product fields without
        // localization lookups.
        var languageId = store?.DefaultLanguageId ?? 0;

        if (languageId <= 0)
            return (product.Name, product.ShortDescription, product.FullDescription);

        var name = await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId);
        var shortDescription = await _localizationService.GetLocalizedAsync(product, x => x.ShortDescription, languageId);
        var fullDescription = await _localizationService.GetLocalizedAsync(product, x => x.FullDescription, languageId);

        return (name, shortDescription, fullDescription);
    }
    /// <summary>
    /// Get title
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="name">Name</param>
    /// <returns>Result</returns>
    public virtual (string title, string error) GetTitle(TikTokShopAccount account, string name)
    {
        // HTML is removed before the length cut, so the limit applies to visible text.
        var title = Cut(StripHtml(name), TikTokShopDefaults.MaxTitleLength);

        if (string.IsNullOrEmpty(title))
            return (null, "Product title is empty.");

        // The short-title error still returns the cut title. Because PrepareProductAsync uses any
        // title error as a skip reason, a product with a short title is not listed in those
        // regions.
        return !TikTokShopDefaults.ShortTitleRegions.Contains(account.Region, StringComparer.InvariantCultureIgnoreCase) && title.Length < TikTokShopDefaults.MinTitleLengthOtherRegions
            ? (title, $"Product title requires at least {TikTokShopDefaults.MinTitleLengthOtherRegions} characters in TikTok Shop region {account.Region}")
            : (title, null);
    }

    /// <summary>
    /// Get description
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="title">Title</param>
    /// <param name="shortDescription">Short description</param>
    /// <param name="fullDescription">Full description</param>
    /// <returns>Description</returns>
    public virtual string GetDescription(TikTokShopAccount account, string title, string shortDescription, string fullDescription)
    {
        // The full description is used only when the account includes descriptions and it is not
        // blank; otherwise the short description is used, if there is one.
        var description = account.IncludeDescription && !string.IsNullOrWhiteSpace(fullDescription) ? fullDescription : (!string.IsNullOrWhiteSpace(shortDescription) ? shortDescription : null);
        if (string.IsNullOrWhiteSpace(description))
            return $"<p>{WebUtility.HtmlEncode(title)}</p>";

        // Script blocks are removed first, including multi-line ones because of Singleline.
        description = Regex.Replace(description, @"<script[^>]*>.*?</script>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Inline event attributes such as onclick, whether quoted or not, are removed from the
        // remaining tags.
        description = Regex.Replace(description, @"\son\w+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", string.Empty, RegexOptions.IgnoreCase);
        description = description.Trim();

        // Plain text with no tags is wrapped in a paragraph, so the field always holds markup.
        if (!Regex.IsMatch(description, @"<[^>]+>"))
            description = $"<p>{description}</p>";

        // When markup is left but no visible text, for example only empty tags, the title is used
        // instead.
        if (string.IsNullOrWhiteSpace(StripHtml(description)))
            return $"<p>{WebUtility.HtmlEncode(title)}</p>";

        // The length limit counts markup characters as well as visible text.
        return Cut(description, TikTokShopDefaults.MaxDescriptionLength);
    }
    /// <summary>
    /// Get manufacturer name
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Value</returns>
    public virtual async Task<string> GetManufacturerNameAsync(Product product)
    {
        // Of the product's manufacturer mappings, the one with the lowest display order is used.
        var mapping = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id))
            .OrderBy(item => item.DisplayOrder)
            .FirstOrDefault();

        // No mapping, a missing manufacturer or a null name all give an empty string.
        return mapping is null
            ? string.Empty
            : (await _manufacturerService.GetManufacturerByIdAsync(mapping.ManufacturerId))?.Name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Get product attributes
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="categoryAttributes">Category attributes</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Attributes and missing required attribute names</returns>
    public virtual async Task<(List<TikTokProductAttribute> attributes, IList<string> missingRequiredNames)> GetProductAttributesAsync(Product product, IList<CategoryAttribute> categoryAttributes, IList<string> warnings)
    {
        // Keys are specification attribute names, compared case-insensitively; values are distinct
        // option or custom values, in the order they were first seen.
        var specifications = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);
        // Caches attribute names by id, including null names, so each specification attribute is
        // loaded at most once.
        var attributeNames = new Dictionary<int, string>();
        var specificationAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id);

        foreach (var specificationAttribute in specificationAttributes)
        {
            var option = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(specificationAttribute.SpecificationAttributeOptionId);
            if (option is null)
                continue;

            if (!attributeNames.TryGetValue(option.SpecificationAttributeId, out var name))
            {
                name = (await _specificationAttributeService.GetSpecificationAttributeByIdAsync(option.SpecificationAttributeId))?.Name?.Trim();
                attributeNames[option.SpecificationAttributeId] = name;
            }

            // Option-type specifications use the option name. Other types use the custom value
            // with its HTML removed.
            var value = specificationAttribute.AttributeType == SpecificationAttributeType.Option
                ? option.Name?.Trim()
                : StripHtml(specificationAttribute.CustomValue);

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
                continue;

            if (!specifications.TryGetValue(name, out var values))
            {
                values = [];
                specifications[name] = values;
            }

            // A value that repeats under the same name, ignoring case, is added once.
            if (!values.Contains(value, StringComparer.InvariantCultureIgnoreCase))
                values.Add(value);
        }

        var result = new List<TikTokProductAttribute>();
        var missingRequiredNames = new List<string>();

        // Only category attributes of the product property type are filled here; sales properties
        // are handled by GetSalesAttributesAsync.
        foreach (var categoryAttribute in categoryAttributes.Where(attribute => string.Equals(attribute.Type, TikTokShopDefaults.ProductPropertyType, StringComparison.InvariantCultureIgnoreCase)))
        {
            var tikTokValues = new List<TikTokProductAttributeValue>();

            // A category attribute matches a specification by name, ignoring case and outer
            // spaces.
            if (!string.IsNullOrWhiteSpace(categoryAttribute.Name) && specifications.TryGetValue(categoryAttribute.Name.Trim(), out var productValues))
                foreach (var value in productValues)
                {
                    // A known TikTok value is sent by its id. A customizable attribute accepts
                    // free text, cut to the length limit. Any other value is dropped with a
                    // warning.
                    var matchedValue = categoryAttribute.Values?.FirstOrDefault(item => string.Equals(item.Name?.Trim(), value, StringComparison.InvariantCultureIgnoreCase));

                    if (matchedValue is not null)
                        tikTokValues.Add(new() { Id = matchedValue.Id });
                    else if (categoryAttribute.IsCustomizable)
                        tikTokValues.Add(new() { Name = Cut(value, TikTokShopDefaults.MaxProductAttributeValueLength) });
                    else
                        warnings.Add($"Product attribute value '{value}' is not allowed for {categoryAttribute.Name} (TikTok Shop value). It will be skipped.");

                    // Single-selection attributes stop after the first accepted value, so later
                    // values are ignored without a warning.
                    if (!categoryAttribute.IsMultipleSelection && tikTokValues.Any())
                        break;
                }

            // A required attribute with no accepted value is reported by name, and
            // PrepareProductAsync turns the list into an error.
            if (tikTokValues.Any())
                result.Add(new() { Id = categoryAttribute.Id, Values = tikTokValues });
            else if (categoryAttribute.IsRequired)
                missingRequiredNames.Add(categoryAttribute.Name);
        }

        return (result, missingRequiredNames);
    }

    /// <summary>
    /// Get combination attributes
    /// </summary>
    /// <param name="combination">Combination</param>
    /// <returns>Attributes</returns>
    public virtual async Task<List<(string name, string value, int displayOrder)>> GetCombinationAttributesAsync(ProductAttributeCombination combination)
    {
        var attributes = new List<(string name, string value, int displayOrder)>();

        // A null combination or one without attribute XML has no sales properties.
        if (string.IsNullOrWhiteSpace(combination?.AttributesXml))
            return attributes;

        var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
        foreach (var value in values)
        {
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
            if (mapping is null)
                continue;

            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            var name = attribute?.Name?.Trim();

            // Only the first value for each attribute name is kept, and entries without a name or
            // value are skipped.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrWhiteSpace(value.Name) && !attributes.Any(item => string.Equals(item.name, name, StringComparison.InvariantCultureIgnoreCase)))
                attributes.Add((name, value.Name.Trim(), mapping.DisplayOrder));
        }

        // Sorted by the mapping's display order, so the order of properties matches the product's
        // attribute order.
        return attributes.OrderBy(attribute => attribute.displayOrder).ToList();
    }

    /// <summary>
    /// Get sales attributes
    /// </summary>
    /// <param name="combinations">Combinations</param>
    /// <param name="categoryAttributes">Category attributes</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Attributes by combination identifier</returns>
    public virtual async Task<IDictionary<int, List<SalesAttribute>>> GetSalesAttributesAsync(IList<ProductAttributeCombination> combinations, IList<CategoryAttribute> categoryAttributes, IList<string> warnings)
    {
        var combinationAttributes = new Dictionary<int, List<(string name, string value, int displayOrder)>>();

        foreach (var combination in combinations)
            combinationAttributes[combination.Id] = await GetCombinationAttributesAsync(combination);

        // The property names used across all combinations are collected, ignoring case. Each name
        // is ordered by its lowest display order, so every SKU lists its properties in the same
        // order.
        var names = combinationAttributes.Values
            .SelectMany(list => list)
            .GroupBy(attribute => attribute.name, StringComparer.InvariantCultureIgnoreCase)
            .Select(group => new
            {
                name = group.First().name,
                displayOrder = group.Min(attribute => attribute.displayOrder)
            })
            .OrderBy(attribute => attribute.displayOrder)
            .Select(attribute => attribute.name)
            .ToList();

        // With no combination properties the result is empty, and PrepareProductAsync reports that
        // a variant product has none.
        if (!names.Any())
            return new Dictionary<int, List<SalesAttribute>>();

        // Names beyond the limit are dropped for every combination, keeping the ones with the
        // lowest display order.
        if (names.Count > TikTokShopDefaults.MaxSalesAttributes)
        {
            warnings.Add($"More than {TikTokShopDefaults.MaxSalesAttributes} combination properties are linked with TikTok Shop. Extra properties {string.Join(", ", names.Skip(TikTokShopDefaults.MaxSalesAttributes))} will be skipped.");

            names = names.Take(TikTokShopDefaults.MaxSalesAttributes).ToList();
        }

        // Only sales-property category attributes are matched against combination names.
        var categorySalesAttributes = categoryAttributes.Where(attribute => string.Equals(attribute.Type, TikTokShopDefaults.SalesPropertyType, StringComparison.InvariantCultureIgnoreCase)).ToList();

        var result = new Dictionary<int, List<SalesAttribute>>();

        foreach (var combination in combinations)
        {
            var attributes = new List<SalesAttribute>();

            foreach (var name in names)
            {
                // A missing name gives a default tuple whose value is null, so it is handled as a
                // missing property.
                var value = combinationAttributes[combination.Id].FirstOrDefault(attribute => string.Equals(attribute.name, name, StringComparison.InvariantCultureIgnoreCase)).value;
                if (string.IsNullOrEmpty(value))
                {
                    // Each combination must carry every property, so a placeholder value fills the
                    // gap and a warning is added.
                    value = TikTokShopDefaults.MissingSalesAttributeValue;
                    warnings.Add($"Combination {combination.Id} is missing property '{name}'. '{value}' will be used as TikTok Shop value.");
                }

                var attribute = categorySalesAttributes.FirstOrDefault(attribute => string.Equals(attribute.Name?.Trim(), name, StringComparison.InvariantCultureIgnoreCase));
                var attributeValue = attribute?.Values?.FirstOrDefault(item => string.Equals(item.Name?.Trim(), value, StringComparison.InvariantCultureIgnoreCase));

                // A category attribute and value that both match are sent by ids. A customizable
                // match sends the attribute id with a free-text value. Otherwise both the name and
                // the value are sent as text, cut to their limits.
                if (attribute is not null && attributeValue is not null)
                    attributes.Add(new() { Id = attribute.Id, ValueId = attributeValue.Id });
                else if (attribute is not null && attribute.IsCustomizable)
                    attributes.Add(new() { Id = attribute.Id, ValueName = Cut(value, TikTokShopDefaults.MaxSalesAttributeValueLength) });
                else
                    attributes.Add(new() { Name = Cut(name, TikTokShopDefaults.MaxSalesAttributeNameLength), ValueName = Cut(value, TikTokShopDefaults.MaxSalesAttributeValueLength) });
            }

            result[combination.Id] = attributes;
        }

        return result;
    }

    /// <summary>
    /// Get package weight
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="product">Product</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Value</returns>
    public virtual async Task<PackageWeight> GetPackageWeightAsync(TikTokShopAccount account, Product product, IList<string> warnings)
    {
        // The product weight is in the store's primary weight unit.
        var weight = product.Weight;

        if (weight > 0)
        {
            // The conversion target is the measure with the "kg" system keyword; without it the
            // raw value is kept and a warning is added.
            var measure = await _measureService.GetMeasureWeightBySystemKeywordAsync("kg");
            if (measure is not null)
                weight = await _measureService.ConvertFromPrimaryMeasureWeightAsync(weight, measure);
            else
                warnings.Add("Kilogram weight measure is not configured. Product weight is used without conversion.");
        }

        // A missing or zero product weight falls back to the account default, which is used
        // without conversion.
        if (weight <= 0)
            weight = account.DefaultPackageWeightKg;

        if (weight <= 0)
            return null;

        // Rounded to grams with a floor of 1 gram, so 0.0004 becomes 0.001 and 1.2345 becomes
        // 1.235.
        weight = Math.Max(0.001M, Math.Round(weight, 3, MidpointRounding.AwayFromZero));

        // The "0.###" format drops trailing zeros, so 1.250 is sent as "1.25".
        return new() { Value = weight.ToString("0.###", CultureInfo.InvariantCulture), Unit = TikTokShopDefaults.WeightUnit };
    }
    /// <summary>
    /// Get package dimensions
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="product">Product</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Value</returns>
    public virtual async Task<PackageDimensions> GetPackageDimensionsAsync(TikTokShopAccount account, Product product, IList<string> warnings)
    {
        var length = await ConvertToCentimetersAsync(product.Length, warnings);
        var width = await ConvertToCentimetersAsync(product.Width, warnings);
        var height = await ConvertToCentimetersAsync(product.Height, warnings);

        // All three sizes must be known; if any one is missing, all three come from the account
        // defaults, so product and default values are never mixed.
        if (length <= 0 || width <= 0 || height <= 0)
        {
            length = account.DefaultPackageLengthCm;
            width = account.DefaultPackageWidthCm;
            height = account.DefaultPackageHeightCm;
        }

        // Returning null tells PrepareProductAsync there are no dimensions, which fails categories
        // that require them.
        if (length <= 0 || width <= 0 || height <= 0)
            return null;

        return new()
        {
            Length = FormatDimension(length),
            Width = FormatDimension(width),
            Height = FormatDimension(height),
            Unit = TikTokShopDefaults.DimensionUnit
        };
    }
    /// <summary>
    /// Get images
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="product">Product</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Images, uploaded count, error and diagnostic details</returns>
    public virtual async Task<(List<ImageRef> images, int uploadedCount, string error, string details)> GetImagesAsync(TikTokShopAccount account, Product product, IList<string> warnings)
    {
        // Pictures are processed in the order the picture service returns them, up to the main
        // image limit.
        var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id);
        var images = new List<ImageRef>();
        var uploadedCount = 0;
        var details = new StringBuilder();

        foreach (var picture in pictures)
        {
            if (images.Count >= TikTokShopDefaults.MaxMainImages)
                break;

            // An image already stored for this account and picture is reused by its URI without
            // uploading again.
            var image = await _listingService.GetImageAsync(account.Id, picture.Id);

            if (!string.IsNullOrEmpty(image?.Uri))
            {
                images.Add(new() { Uri = image.Uri });
                continue;
            }

            var binary = await _pictureService.LoadPictureBinaryAsync(picture);

            // A picture without binary data is skipped with a warning and does not stop the
            // remaining images.
            if (binary is null || binary.Length == 0)
            {
                warnings.Add($"Skipped image {picture.Id}: image is not available. Please check the product gallery and re-upload the image in nopCommerce admin if needed.");
                continue;
            }

            // The upload file name is built from the picture id with a ".jpg" extension, while the
            // stored MIME type is passed separately.
            var response = await _httpClient.UploadImageAsync(account, binary, picture.Id.ToString(CultureInfo.InvariantCulture) + ".jpg", picture.MimeType);
            // Rate limiting is thrown rather than returned, so the caller can stop and retry the
            // whole product later.
            if (response.RateLimited)
                throw new TikTokShopRateLimitException(response.Error);

            if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.Uri))
            {
                // Images TikTok Shop declines for their content or size are skipped with a
                // warning. Any other failure stops the loop and returns the images collected so
                // far with an error and details.
                if (TikTokShopDefaults.PictureDeclinedErrorCodes.Contains(response.Code))
                {
                    warnings.Add($"Skipped image {picture.Id}: TikTok Shop declined the image. Please check image requirements and re-upload the image in nopCommerce admin if needed. Required minimum size: {TikTokShopDefaults.MinImageSize}x{TikTokShopDefaults.MinImageSize} pixels. {response.Error}");
                    continue;
                }

                return (images, uploadedCount, $"Skipped image {picture.Id}: failed to upload to TikTok Shop: {response.Error ?? "unknown error"}", response.FormatDetails());
            }

            // The URI and URL are cut to 200 and 1000 characters before saving, and the record
            // lets later runs reuse this upload.
            await _listingService.SaveImageAsync(new()
            {
                AccountId = account.Id,
                PictureId = picture.Id,
                Uri = CommonHelper.EnsureMaximumLength(response.Data.Uri, 200),
                Url = CommonHelper.EnsureMaximumLength(response.Data.Url, 1000),
                Width = response.Data.Width,
                Height = response.Data.Height,
                CreatedOnUtc = DateTime.UtcNow
            });

            images.Add(new() { Uri = response.Data.Uri });

            uploadedCount++;
            details.AppendLine(response.FormatDetails()).AppendLine();
        }

        // One log entry sums up all uploads in this call and only appears when at least one upload
        // succeeded.
        if (uploadedCount > 0)
            await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Information, $"Product \"{product.Name}\": uploaded {uploadedCount} image(s) to TikTok Shop.", details.ToString().TrimEnd(), productId: product.Id);

        // On success the error and details are null; per-upload details go only to the log.
        return (images, uploadedCount, null, null);
    }

    /// <summary>
    /// Get category rule errors
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="categoryId">Category identifier</param>
    /// <param name="rules">Category rules</param>
    /// <param name="hasDimensions">Whether product dimensions are available</param>
    /// <returns>Errors</returns>
    public virtual IList<string> GetCategoryRuleErrors(TikTokShopAccount account, string categoryId, CategoryRulesData rules, bool hasDimensions)
    {
        var errors = new List<string>();

        // Each required certification adds its own error. Null rules, or null rule sections, add
        // none.
        foreach (var certification in rules?.ProductCertifications?.Where(item => item.IsRequired) ?? Enumerable.Empty<CategoryCertification>())
            errors.Add($"Category {categoryId} requires certification '{certification.Name}' and is not supported directly. Submission is prevented.");

        if (rules?.SizeChart?.IsRequired == true)
            errors.Add($"Category {categoryId} requires a size chart and is not supported by this plugin version. Submission is prevented.");

        // Responsible person and manufacturer rules fail only when the account has no id to send;
        // PrepareProductAsync sends the id when the rule requires it.
        if (rules?.ResponsiblePerson?.IsRequired == true && string.IsNullOrWhiteSpace(account.ResponsiblePersonId))
            errors.Add($"Category {categoryId} requires a responsible person but Responsible person ID is empty. Submission is prevented.");

        if (rules?.Manufacturer?.IsRequired == true && string.IsNullOrWhiteSpace(account.ManufacturerId))
            errors.Add($"Category {categoryId} requires a manufacturer but Manufacturer ID is empty. Submission is prevented.");

        // hasDimensions reflects both product sizes and account defaults, as given by
        // GetPackageDimensionsAsync.
        if (rules?.PackageDimension?.IsRequired == true && !hasDimensions)
            errors.Add($"Category {categoryId} requires package dimensions, but product dimensions are empty.");

        return errors;
    }

    /// <summary>
    /// Prepare product data
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns>Result</returns>
    public virtual async Task<TikTokShopProductData> PrepareProductAsync(TikTokShopProductContext context)
    {
        var account = context.Account;
        var product = context.Product;
        var data = new TikTokShopProductData();

        var (productName, shortDescription, fullDescription) = await GetTextsAsync(product, context.Store);

        // A title error ends preparation at once with a skip reason, no request and no hash,
        // unlike the errors gathered below, which still produce a request.
        var (title, titleError) = GetTitle(account, productName);
        if (!string.IsNullOrEmpty(titleError))
        {
            data.SkipReason = titleError;

            return data;
        }

        // Warnings from weight and dimension conversion go into the same list as the attribute
        // warnings.
        var packageWeight = await GetPackageWeightAsync(account, product, data.Warnings);

        if (packageWeight is null)
            data.Errors.Add("Package weight is not available. Fill product weight or map a weight measure unit.");

        var packageDimensions = await GetPackageDimensionsAsync(account, product, data.Warnings);

        // Category rule errors are added even when the rules object is null; in that case there
        // are none.
        foreach (var error in GetCategoryRuleErrors(account, context.CategoryId, context.Rules, packageDimensions is not null))
            data.Errors.Add(error);

        var (productAttributes, missingRequiredNames) = await GetProductAttributesAsync(product, context.CategoryAttributes, data.Warnings);

        if (missingRequiredNames.Any())
            data.Errors.Add($"Required product properties are missing for category {context.CategoryId}: {string.Join(", ", missingRequiredNames)}.");

        var skus = new List<ProductSku>();
        IDictionary<int, List<SalesAttribute>> salesAttributes = new Dictionary<int, List<SalesAttribute>>();

        if (context.IsParent)
        {
            // Sales properties are built from the combinations of all SKU rows together, so every
            // SKU gets the same property names.
            salesAttributes = await GetSalesAttributesAsync([.. context.SkuRows.Select(row => row.combination)], context.CategoryAttributes, data.Warnings);

            if (!salesAttributes.Any())
                data.Errors.Add("Variant product does not contain any sales attribute for TikTok Shop SKU.");
        }

        var usedCodes = new List<string>();

        // A row whose price fails gets an error and is left out of the SKU list, its prices and
        // its quantities, while the other rows go on.
        foreach (var (listing, combination) in context.SkuRows)
        {
            var (price, priceError) = await GetPriceAsync(account, context.Region, product, combination);
            if (price is null)
            {
                data.Errors.Add($"{listing.Sku}: {priceError}");

                continue;
            }

            var quantity = await GetQuantityAsync(account, product, combination, combination is not null);

            // Prices and quantities are keyed by listing id, and these are the same values sent in
            // the SKU.
            data.Prices[listing.Id] = price.Value;
            data.Quantities[listing.Id] = quantity;

            var identifierCode = default(IdentifierCode);

            // Identifier codes are only sent when creating, and edits never send them. The
            // combination GTIN is tried before the product GTIN.
            if (!context.IsEdit)
            {
                identifierCode = GetIdentifierCode(combination?.Gtin) ?? GetIdentifierCode(product.Gtin);

                // A code equal to an earlier SKU's code, leading zeros ignored, is dropped from
                // this SKU so that two SKUs never share one code.
                if (identifierCode is not null && usedCodes.Any(code => IsSameIdentifier(code, identifierCode.Code)))
                {
                    data.Warnings.Add($"{listing.Sku}: GTIN/EAN/ISBN code '{identifierCode.Code}' is duplicated and will be submitted without this code.");
                    identifierCode = null;
                }

                if (identifierCode is not null)
                    usedCodes.Add(identifierCode.Code);
            }

            // The TikTok SKU id is set only when editing with a known id. The external id is the
            // combination id, or the product id for a simple product.
            skus.Add(new()
            {
                Id = context.IsEdit && !string.IsNullOrEmpty(listing.TikTokSkuId) ? listing.TikTokSkuId : null,
                ExternalSkuId = (combination?.Id ?? product.Id).ToString(CultureInfo.InvariantCulture),
                IdentifierCode = identifierCode,
                SalesAttributes = combination is not null && salesAttributes.TryGetValue(combination.Id, out var skuAttributes) ? skuAttributes : null,
                SellerSku = listing.Sku,
                Inventory = [new() { WarehouseId = account.WarehouseId, Quantity = quantity }],
                Price = new() { Amount = FormatPrice(price.Value, context.Region.PriceDecimals), Currency = context.Region.CurrencyCode }
            });
        }

        // An empty SKU list adds its own error only when no other error already explains it.
        if (!skus.Any() && !data.Errors.Any())
            data.Errors.Add("SKU list is not available.");

        // The result is typed as CreateProductRequest, so EditProductRequest must derive from it
        // and both share the fields set below.
        var request = context.IsEdit
            ? new EditProductRequest()
            : new CreateProductRequest();

        request.SaveMode = TikTokShopDefaults.SaveModeListing;
        request.Title = title;
        request.Description = GetDescription(account, title, shortDescription, fullDescription);
        request.CategoryId = context.CategoryId;
        request.CategoryVersion = account.CategoryVersion;
        request.BrandId = string.IsNullOrWhiteSpace(context.BrandId) ? null : context.BrandId.Trim();
        request.MainImages = context.Images;
        request.PackageWeight = packageWeight;
        request.PackageDimensions = packageDimensions;
        // Empty property lists are sent as null rather than as an empty array.
        request.ProductAttributes = productAttributes.Any() ? productAttributes : null;
        request.Skus = skus;
        request.ExternalProductId = product.Id.ToString(CultureInfo.InvariantCulture);
        // Responsible person and manufacturer ids are sent only when the category requires them
        // and the account has one.
        request.ResponsiblePersonIds = context.Rules?.ResponsiblePerson?.IsRequired == true && !string.IsNullOrWhiteSpace(account.ResponsiblePersonId)
            ? [account.ResponsiblePersonId.Trim()]
            : null;
        request.ManufacturerIds = context.Rules?.Manufacturer?.IsRequired == true && !string.IsNullOrWhiteSpace(account.ManufacturerId)
            ? [account.ManufacturerId.Trim()]
            : null;

        data.Request = request;
        // The hash is computed after every field is set, so it covers the final request content.
        data.Hash = ComputeDataHash(request);

        return data;
    }
    internal static string FormatDimension(decimal value)
    {
        // Each size is rounded up to whole centimeters with a minimum of 1, so 12.1 gives "13" and
        // 0.4 gives "1".
        var result = Math.Max(decimal.One, Math.Ceiling(value));

        return result.ToString("0", CultureInfo.InvariantCulture);
    }

    #endregion

}
