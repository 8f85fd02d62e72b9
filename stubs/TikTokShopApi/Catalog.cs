// Stands in for the TikTok Shop Open API: shop prerequisites, categories with rules and attributes,
// brands, image upload and products (create, edit, get, search, activate, deactivate, prices, inventory).
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TikTokShopApi;

public partial class ShopState
{
    /// <summary>
    /// Answers the catalog calls from the seeded data (Seed) and from the products, uploaded images
    /// and idempotency keys kept in this object, replying through Ok and Fail. SaveProduct checks
    /// the whole request before it changes anything. It then reuses SKU ids by id or seller SKU,
    /// and either fails the audit when required attributes are missing, keeps the product as a
    /// draft, or calls Submit. Status moves on lazily: FindProduct turns a PENDING product ACTIVATE
    /// once its AuditDueAt has passed. The reads and updates that look a product up through
    /// FindProduct see the audit outcome only at that moment.
    /// </summary>
    private const string Pending = "PENDING", Draft = "DRAFT", Failed = "FAILED", Deactivated = "SELLER_DEACTIVATED", Deleted = "DELETED", Live = "ACTIVATE";

    private Category FindCategory(string id) => Seed.Categories.FirstOrDefault(category => category.Id == id);

    private List<JObject> AttributesOf(string categoryId) =>
        Seed.Attributes.GetValueOrDefault(categoryId) ?? Seed.Attributes.GetValueOrDefault("*") ?? [];

    private ApiResult LeafError(string categoryId) => FindCategory(categoryId) switch
    {
        null => Fail(Codes.InvalidParameter, $"Category {categoryId} does not exist."),
        { IsLeaf: false } => Fail(Codes.InvalidParameter, $"Category {categoryId} is not a leaf category."),
        _ => null
    };

    private ApiResult GetPrerequisites()
    {
        var salesWarehouse = Seed.Warehouses.Any(warehouse => (string)warehouse["type"] == "SALES_WAREHOUSE" && (string)warehouse["effect_status"] == "ENABLED");
        object Check(string item, bool failed, string reason) => new { check_item = item, is_failed = failed, fail_reasons = failed ? new[] { reason } : [] };
        return Ok(new
        {
            check_results = new[]
            {
                Check("SHOP_INFO", string.IsNullOrEmpty(Seed.Shop.Name), "The shop has no name."),
                Check("SALES_WAREHOUSE", !salesWarehouse, "No enabled sales warehouse."),
                Check("DELIVERY_OPTION", Seed.DeliveryOptions.Count == 0, "No delivery option is set up.")
            }
        });
    }

    private ApiResult GetCategories(string keyword) => Ok(new
    {
        categories = Seed.Categories.Where(category => string.IsNullOrWhiteSpace(keyword)
            || category.LocalName?.Contains(keyword.Trim(), StringComparison.InvariantCultureIgnoreCase) == true).ToList()
    });

    /// <summary>Listing rules of a category: the "*" rules of the seed with the category's own rules over them.</summary>
    private JObject RulesOf(string categoryId)
    {
        var rules = (JObject)Seed.Rules.GetValueOrDefault("*")?.DeepClone() ?? new JObject();
        rules.Merge(Seed.Rules.GetValueOrDefault(categoryId ?? string.Empty));
        return rules;
    }

    private ApiResult GetCategoryRules(string categoryId) => LeafError(categoryId) ?? Ok(RulesOf(categoryId));

    /// <summary>Attributes of a leaf; "is_requried" is the name the plug-in's DTO reads, "is_required" is also given.</summary>
    private ApiResult GetCategoryAttributes(string categoryId) => LeafError(categoryId) ?? Ok(new
    {
        attributes = AttributesOf(categoryId).Select(attribute =>
        {
            var copy = (JObject)attribute.DeepClone();
            copy["is_requried"] = (bool?)attribute["is_required"] ?? false;
            return copy;
        }).ToList()
    });

    private ApiResult GetBrands(ApiRequest r)
    {
        var (name, categoryId) = (r.Q("brand_name")?.Trim(), r.Q("category_id"));
        var (offset, size, pageError) = Page(r, 20);
        if (((categoryId != null ? LeafError(categoryId) : null) ?? pageError) is { } error)
            return error;

        var brands = Seed.Brands.Where(brand =>
                (string.IsNullOrEmpty(name) || ((string)brand["name"])?.Contains(name, StringComparison.InvariantCultureIgnoreCase) == true)
                && (categoryId == null || brand["category_ids"] is not JArray ids || ids.Values<string>().Contains(categoryId)))
            .ToList();
        var (page, next) = Slice(brands, offset, size);
        return Ok(new { brands = page, total_count = brands.Count, next_page_token = next });
    }

    private ApiResult UploadImage(ApiRequest r)
    {
        if (r.FileBytes == null || r.FileBytes.Length == 0)
            return Fail(Codes.InvalidParameter, "The multipart part \"data\" with the image is required.");

        var (width, height) = ImageSize(r.FileBytes);
        var uri = "tts-img-" + NewId();
        var image = Images[uri] = new StoredImage { Uri = uri, Url = $"{r.BaseUrl}/images/{uri}", Width = width, Height = height, Bytes = r.FileBytes };
        image.UseCase = string.IsNullOrEmpty(r.UseCase) ? "MAIN_IMAGE" : r.UseCase;
        image.ContentType = string.IsNullOrEmpty(r.FileType) ? "application/octet-stream" : r.FileType;
        return Ok(new { uri, url = image.Url, width, height, use_case = image.UseCase });
    }

    /// <summary>Width and height of a PNG, GIF or JPEG picture; zero when the format is not known.</summary>
    private static (int Width, int Height) ImageSize(byte[] b)
    {
        int Be16(int i) => (b[i] << 8) | b[i + 1];
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ((Be16(16) << 16) | Be16(18), (Be16(20) << 16) | Be16(22));
        if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
        for (var i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length && b[i] == 0xFF; i += 2 + Be16(i + 2))
        {
            var marker = b[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (Be16(i + 7), Be16(i + 5));
        }
        return (0, 0);
    }

    /// <summary>Creates (id null) or edits a product: validates the request, keeps SKU ids by id or seller SKU, audits it.</summary>
    private ApiResult SaveProduct(JObject body, string productId)
    {
        var product = productId == null ? null : _products.FirstOrDefault(item => item.Id == productId && item.Status != Deleted);
        if (productId != null && product == null)
            return Fail(Codes.ProductNotFound, $"Product {productId} was not found.");

        var idempotencyKey = (string)body["idempotency_key"];
        if (product == null && !string.IsNullOrEmpty(idempotencyKey) && _idempotency.TryGetValue(idempotencyKey, out var earlierId))
            return Ok(SaveAnswer(_products.First(item => item.Id == earlierId), []));

        var title = ((string)body["title"])?.Trim();
        var categoryId = (string)body["category_id"];
        var brandId = (string)body["brand_id"];
        var images = Json.List<ProductImage>(body["main_images"]);
        var skus = Json.List<Sku>(body["skus"]);
        var rules = RulesOf(categoryId);

        if (string.IsNullOrEmpty(title) || title.Length > 255)
            return Fail(Codes.InvalidParameter, "title is required (1-255 characters).");
        if (LeafError(categoryId) is { } categoryError)
            return categoryError;
        if (!string.IsNullOrEmpty(brandId) && !Seed.Brands.Any(brand => (string)brand["id"] == brandId))
            return Fail(Codes.InvalidParameter, $"Brand {brandId} does not exist.");
        if (images.Count == 0 || images.Count > 9)
            return Fail(Codes.InvalidParameter, "main_images needs 1-9 images.");
        if (images.FirstOrDefault(image => !Images.ContainsKey(image.Uri ?? string.Empty) && product?.MainImages.Any(old => old.Uri == image.Uri) != true) is { } unknownImage)
            return Fail(Codes.InvalidParameter, $"Image uri {unknownImage.Uri} was not uploaded.");
        if ((bool?)rules["package_dimension"]?["is_required"] == true && body["package_dimensions"] == null)
            return Fail(Codes.InvalidParameter, $"package_dimensions is required in category {categoryId}.");
        if (skus.Count == 0)
            return Fail(Codes.InvalidParameter, "skus is required.");
        if (skus.GroupBy(sku => sku.SellerSku ?? string.Empty).FirstOrDefault(group => group.Key.Length > 0 && group.Count() > 1) is { } duplicate)
            return Fail(Codes.InvalidParameter, $"seller_sku {duplicate.Key} is used twice.");

        foreach (var sku in skus)
        {
            if (PriceError(sku.Price) is { } priceError)
                return Fail(Codes.InvalidParameter, $"SKU {sku.SellerSku}: {priceError}");
            if (sku.Inventory.FirstOrDefault(level => InventoryError(level) != null) is { } badLevel)
                return Fail(Codes.InvalidParameter, $"SKU {sku.SellerSku}: {InventoryError(badLevel)}");
            if (!string.IsNullOrEmpty(sku.Id) && product?.Skus.Any(old => old.Id == sku.Id) != true)
                return Fail(Codes.InvalidParameter, $"SKU {sku.Id} does not belong to product {productId}.");
        }

        var now = Now;
        var isNew = product == null;
        product ??= new Product { Id = NewId(), CreateTime = now, Status = Draft };
        var names = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var sku in skus)
        {
            sku.Id = !string.IsNullOrEmpty(sku.Id) ? sku.Id
                : product.Skus.FirstOrDefault(old => !string.IsNullOrEmpty(sku.SellerSku) && old.SellerSku == sku.SellerSku)?.Id ?? NewId();
            foreach (var attribute in sku.SalesAttributes ?? [])
                NameSalesAttribute(attribute, categoryId, names);
        }

        (product.Title, product.Description, product.CategoryId, product.CategoryVersion) = (title, (string)body["description"], categoryId, (string)body["category_version"]);
        (product.BrandId, product.ExternalProductId, product.Skus, product.UpdateTime) = (string.IsNullOrEmpty(brandId) ? null : brandId, (string)body["external_product_id"], skus, now);
        (product.PackageWeight, product.PackageDimensions, product.ProductAttributes) = (body["package_weight"], body["package_dimensions"], body["product_attributes"]);
        product.MainImages = images.Select(image => new ProductImage { Uri = image.Uri, Urls = Images.TryGetValue(image.Uri, out var stored) ? [stored.Url] : null }).ToList();

        var missing = AttributesOf(categoryId)
            .Where(attribute => (string)attribute["type"] == "PRODUCT_PROPERTY" && (bool?)attribute["is_required"] == true)
            .Where(attribute => product.ProductAttributes?.Any(given => (string)given["id"] == (string)attribute["id"] && given["values"]?.HasValues == true) != true)
            .Select(attribute => (string)attribute["name"]).ToList();
        var asDraft = (string)body["save_mode"] == "AS_DRAFT";
        if (missing.Count > 0 && !asDraft)
        {
            product.Status = Failed;
            product.Audit = new JObject { ["status"] = "FAILED" };
            var reasons = missing.Select(name => $"Required attribute \"{name}\" is missing.").ToList();
            product.AuditFailedReasons = Json.From(new[] { new { listing_platform = "TIKTOK_SHOP", position = "product_attributes", reasons, suggestions = new[] { "Fill in the required attributes and submit again." } } });
        }
        else if (asDraft)
            product.Status = isNew || product.Status == Draft ? Draft : product.Status;
        else if (product.Status != Deactivated)
            Submit(product);

        if (isNew)
        {
            _products.Add(product);
            if (!string.IsNullOrEmpty(idempotencyKey))
                _idempotency[idempotencyKey] = product.Id;
        }

        var warnings = string.IsNullOrWhiteSpace(product.Description) ? new[] { "The description is empty." } : [];
        return Ok(SaveAnswer(product, warnings));
    }

    private static object SaveAnswer(Product product, string[] warnings) => new
    {
        product_id = product.Id,
        skus = product.Skus.Select(sku => new { id = sku.Id, seller_sku = sku.SellerSku, external_sku_id = sku.ExternalSkuId, sales_attributes = sku.SalesAttributes }),
        warnings = warnings.Select(message => new { message })
    };

    /// <summary>Fills ids and names of a SKU sales attribute; custom names and values get new ids, the same for every SKU.</summary>
    private void NameSalesAttribute(JObject attribute, string categoryId, Dictionary<string, string> names)
    {
        var known = AttributesOf(categoryId).FirstOrDefault(item => (string)item["id"] == (string)attribute["id"]
            || ((string)attribute["id"] == null && string.Equals((string)item["name"], (string)attribute["name"], StringComparison.InvariantCultureIgnoreCase)));
        attribute["id"] = (string)known?["id"] ?? (string)attribute["id"] ?? (names.TryGetValue("a:" + attribute["name"], out var id) ? id : names["a:" + attribute["name"]] = NewId());
        attribute["name"] = (string)known?["name"] ?? (string)attribute["name"];

        var value = known?["values"]?.FirstOrDefault(item => (string)item["id"] == (string)attribute["value_id"]
            || string.Equals((string)item["name"], (string)attribute["value_name"], StringComparison.InvariantCultureIgnoreCase));
        var valueKey = $"v:{attribute["id"]}:{attribute["value_name"]}";
        attribute["value_id"] = (string)value?["id"] ?? (string)attribute["value_id"] ?? (names.TryGetValue(valueKey, out var valueId) ? valueId : names[valueKey] = NewId());
        attribute["value_name"] = (string)value?["name"] ?? (string)attribute["value_name"];
    }

    private string PriceError(JObject price)
    {
        if (!decimal.TryParse((string)price?["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return "price.amount must be a positive number.";
        return (string)price["currency"] == Seed.Shop.Currency ? null : $"price.currency must be {Seed.Shop.Currency}.";
    }

    private string InventoryError(StockLevel level)
    {
        if (!Seed.Warehouses.Any(warehouse => (string)warehouse["id"] == level.WarehouseId))
            return $"warehouse {level.WarehouseId} does not exist.";
        return level.Quantity is < 0 or > 99999 ? "quantity must be between 0 and 99999." : null;
    }

    /// <summary>Sends the product to audit; it goes live once AuditSeconds have passed.</summary>
    private void Submit(Product product)
    {
        product.Status = Pending;
        product.Audit = new JObject { ["status"] = "AUDITING" };
        product.AuditFailedReasons = null;
        product.AuditDueAt = Now + Setting("AuditSeconds", 0);
    }

    private Product FindProduct(string id)
    {
        var product = _products.FirstOrDefault(item => item.Id == id && item.Status != Deleted);
        if (product is { Status: Pending } && product.AuditDueAt <= Now)
        {
            product.Status = Live;
            product.Audit = new JObject { ["status"] = "APPROVED" };
        }
        return product;
    }

    private JObject ProductView(Product product, bool detail)
    {
        var view = (JObject)Json.From(product);
        foreach (var sku in (JArray)view["skus"])
            sku["status_info"] = product.Status == Deactivated ? new JObject { ["status"] = "INACTIVE", ["deactivation_source"] = "SELLER" } : new JObject { ["status"] = "NORMAL" };
        if (!detail)
        {
            view["sales_regions"] = new JArray(Seed.Shop.Region);
            return view;
        }

        var chain = new List<Category>();
        for (var category = FindCategory(product.CategoryId); category != null && chain.Count < 10; category = FindCategory(category.ParentId))
            chain.Insert(0, category);
        view["category_chains"] = Json.From(chain);
        var brand = Seed.Brands.FirstOrDefault(item => (string)item["id"] == product.BrandId);
        if (brand != null)
            view["brand"] = new JObject { ["id"] = brand["id"], ["name"] = brand["name"] };
        view["has_draft"] = false;
        return view;
    }

    private ApiResult GetProduct(string id) =>
        FindProduct(id) is { } product ? Ok(ProductView(product, true)) : Fail(Codes.ProductNotFound, $"Product {id} was not found.");

    private ApiResult SearchProducts(JObject body, ApiRequest r)
    {
        var (offset, size, error) = Page(r, 20);
        if (error != null)
            return error;

        var status = ((string)body["status"])?.Trim().ToUpperInvariant();
        var sellerSkus = body["seller_skus"]?.Values<string>().ToList();
        var products = _products.Select(item => FindProduct(item.Id)).Where(item => item != null)
            .Where(item => status is null || string.Equals(item.Status, status, StringComparison.InvariantCultureIgnoreCase))
            .Where(item => sellerSkus == null || sellerSkus.Count == 0 || item.Skus.Any(sku => sellerSkus.Contains(sku.SellerSku)))
            .ToList();
        var (page, next) = Slice(products, offset, size);
        return Ok(new { products = page.Select(item => ProductView(item, false)), total_count = products.Count, next_page_token = next });
    }

    private ApiResult SetProductsActive(JObject body, bool activate)
    {
        var ids = body["product_ids"]?.Values<string>().ToList() ?? [];
        if (ids.Count is 0 or > 20)
            return Fail(Codes.InvalidParameter, "product_ids needs 1-20 ids.");

        var errors = new List<object>();
        foreach (var id in ids)
        {
            var product = FindProduct(id);
            if (product == null)
                errors.Add(new { code = Codes.ProductNotFound, message = $"Product {id} was not found.", detail = new { product_id = id } });
            else if (activate ? product.Status is not (Draft or Deactivated) : product.Status != Live && product.Status != Pending)
                errors.Add(new { code = Codes.ProductStatusNotAvailable, message = $"Product {id} is {product.Status}.", detail = new { product_id = id } });
            else
            {
                if (activate)
                    Submit(product);
                else
                    product.Status = Deactivated;
                product.UpdateTime = Now;
            }
        }

        return Ok(new { errors });
    }

    private ApiResult UpdatePrices(string productId, JObject body)
    {
        var product = FindProduct(productId);
        if (product == null)
            return Fail(Codes.ProductNotFound, $"Product {productId} was not found.");

        var updates = body["skus"] as JArray;
        if (updates == null || updates.Count == 0)
            return Fail(Codes.InvalidParameter, "skus is required.");

        foreach (var update in updates)
        {
            if (product.Skus.All(sku => sku.Id != (string)update["id"]))
                return Fail(Codes.InvalidParameter, $"SKU {update["id"]} does not belong to product {productId}.");
            if (PriceError(update["price"] as JObject) is { } error)
                return Fail(Codes.InvalidParameter, $"SKU {update["id"]}: {error}");
        }

        foreach (var update in updates)
            product.Skus.First(sku => sku.Id == (string)update["id"]).Price = (JObject)update["price"].DeepClone();
        product.UpdateTime = Now;
        return Ok();
    }

    private ApiResult UpdateInventory(string productId, JObject body)
    {
        var product = FindProduct(productId);
        if (product == null)
            return Fail(Codes.ProductNotFound, $"Product {productId} was not found.");

        var updates = Json.List<Sku>(body["skus"]);
        if (updates.Count == 0)
            return Fail(Codes.InvalidParameter, "skus is required.");

        var errors = new List<object>();
        foreach (var update in updates)
        {
            var sku = product.Skus.FirstOrDefault(item => item.Id == update.Id);
            var extra = update.Inventory.Where(level => InventoryError(level) != null)
                .Select(level => new { code = Codes.InvalidParameter, message = InventoryError(level), warehouse_id = level.WarehouseId }).ToList();
            if (sku == null || extra.Count > 0 || update.Inventory.Count == 0)
            {
                var message = sku == null ? $"SKU {update.Id} does not belong to product {productId}." : update.Inventory.Count == 0 ? "inventory is required." : "Invalid inventory.";
                errors.Add(new { code = Codes.InvalidParameter, message, detail = new { product_id = productId, sku_id = update.Id, extra_errors = extra } });
                continue;
            }

            foreach (var level in update.Inventory)
            {
                sku.Inventory.RemoveAll(old => old.WarehouseId == level.WarehouseId);
                sku.Inventory.Add(level);
            }
        }

        product.UpdateTime = Now;
        return Ok(new { errors });
    }
}
