/*
 * Tests the listing side of the TikTok Shop plugin against a test host. Helpers seed store
 * products, each optionally with a picture, a category mapped to a TikTok category and colour
 * combinations. They then connect an account and push queued rows through the manager's upload
 * step, and the facts read back the listing rows and the products the TikTok HTTP client returns.
 * Non-public manager steps such as upload, refresh, mark removed, link, fail, eligibility and
 * automatic queueing are called by name through TestStore.InvokeAsync, so their work runs without
 * the gate the jobs sit behind. Facts that need the web host start with ConnectAsync on a TestApp;
 * the others insert rows into a TestStore directly.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class ListingJobTests
{
    /// <summary>
    /// Fixed image bytes, written as the binary of every picture AddProductAsync seeds under the
    /// image/png MIME type.
    /// </summary>
    private static readonly byte[] _png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// Inserts through the entity's own repository and hands back the same instance, so callers
    /// read its Id right after the await. The later inserts in AddProductAsync depend on those ids.
    /// </summary>
    private static async Task<T> Insert<T>(IServiceProvider services, T entity) where T : Nop.Core.BaseEntity
    {
        await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>
    /// Adds a published product with a picture in a store category mapped to TikTok's Drinkware; colors make it a product with combinations
    /// </summary>
    internal static async Task<Product> AddProductAsync(IServiceProvider services, int accountId, string sku, bool picture = true, bool category = true, params string[] colors)
    {
        // Published, visible individually and simple: each is a separate check in
        // GetIneligibilityReasonAsync, as IneligibleProductsAreNotQueued shows by failing them one
        // at a time.
        var product = await Insert(services, new Product
        {
            Name = $"Maple & Pine enamel camping mug {sku}", Sku = sku, Price = 12.5M, Weight = 1, Published = true, VisibleIndividually = true,
            ProductType = ProductType.SimpleProduct, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        });
        // Turning picture off gives a product that enqueueing rejects with "Product has no
        // picture".
        if (picture)
        {
            var image = await Insert(services, new Picture { MimeType = "image/png", SeoFilename = sku });
            await Insert(services, new PictureBinary { PictureId = image.Id, BinaryData = _png });
            await Insert(services, new ProductPicture { ProductId = product.Id, PictureId = image.Id });
        }
        if (category)
        {
            // Each call makes its own category named after the SKU and maps it to 600102, so two
            // seeded products never share a category row.
            var mugs = await Insert(services, new Category { Name = "Mugs " + sku, Published = true });
            await Insert(services, new ProductCategory { ProductId = product.Id, CategoryId = mugs.Id });
            // Without this mapping the product fails the category check, as NOCAT-1 does in
            // IneligibleProductsAreNotQueued.
            await services.GetRequiredService<TikTokShopListingService>().SaveCategoryMapAsync(accountId, mugs.Id, "600102", "Drinkware");
        }
        // With no colors the product has no attributes and queues as one row. Each color adds a
        // value and a combination whose SKU is the product SKU plus the upper-cased color, e.g.
        // CUP-1 with Black gives CUP-1-BLACK.
        if (colors.Any())
        {
            var color = await Insert(services, new ProductAttribute { Name = "Color" });
            var mapping = await Insert(services, new ProductAttributeMapping { ProductId = product.Id, ProductAttributeId = color.Id, AttributeControlType = AttributeControlType.DropdownList });
            foreach (var name in colors)
            {
                var value = await Insert(services, new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = name });
                // AttributesXml refers to the mapping and value ids inserted just above; that is
                // what ties the combination to its color. Each combination holds 5 in stock.
                await Insert(services, new ProductAttributeCombination
                {
                    ProductId = product.Id, Sku = $"{sku}-{name.ToUpperInvariant()}", StockQuantity = 5,
                    AttributesXml = $"<Attributes><ProductAttribute ID=\"{mapping.Id}\"><ProductAttributeValue><Value>{value.Id}</Value></ProductAttributeValue></ProductAttribute></Attributes>"
                });
            }
        }
        return product;
    }

    /// <summary>
    /// Connects an account and loads its warehouses, which selects the default sales warehouse
    /// </summary>
    internal static async Task<TikTokShopAccount> ConnectAsync(TestApp app)
    {
        // Loading the warehouses writes the default into account.WarehouseId; the assertion pins
        // which one the host's data makes the default.
        var account = await app.ConnectAccountAsync();
        using var scope = app.CreateScope();
        await scope.ServiceProvider.GetRequiredService<TikTokShopManager>().LoadWarehousesAsync(account);
        Assert.Equal("7200000000000000001", account.WarehouseId);
        return account;
    }

    /// <summary>
    /// Queues the products and uploads their rows the way the gated upload does behind its gate
    /// </summary>
    private static async Task<TikTokShopRunResult> UploadAsync(IServiceProvider services, TikTokShopAccount account, params Product[] products)
    {
        var manager = services.GetRequiredService<TikTokShopManager>();
        // Every product must queue with no errors, otherwise the upload below would find no rows
        // to send.
        var (queued, errors) = await manager.EnqueueProductsAsync(account.Id, products.Select(product => product.Id).ToList());
        Assert.Equal((products.Length, 0), (queued, errors.Count));
        var result = new TikTokShopRunResult();
        // One upload call per product with that product's rows, all feeding one result so the
        // counts add up across products. This path passes true as the flag, while the changed-rows
        // path in the first fact passes false.
        foreach (var product in products)
        {
            var rows = await services.GetRequiredService<TikTokShopListingService>().GetListingsByProductAsync(product.Id, account.Id);
            await TestStore.InvokeAsync<object>(manager, "UploadListingRowsAsync", account, rows, true, result);
        }
        return result;
    }

    [Fact]
    public async Task UploadsASimpleProductAndOneWithCombinationsWithTheirPictures()
    {
        await using var app = new TestApp();
        var account = await ConnectAsync(app);
        using var scope = app.CreateScope();
        var services = scope.ServiceProvider;
        var mug = await AddProductAsync(services, account.Id, "MUG-1");
        var cup = await AddProductAsync(services, account.Id, "CUP-1", colors: ["Black", "White"]);
        //a store that measures in centimetres (no millimetre unit); the mug is 10 inches each way and has a 14-digit GTIN
        var measures = services.GetRequiredService<IRepository<Nop.Core.Domain.Directory.MeasureDimension>>();
        // The seeded millimetre dimension becomes a centimetre one with ratio 2.54. With the mug
        // at 10 each way, the package length expected later is 26: 10 × 2.54 = 25.4, taken up to
        // the next whole number.
        var millimetre = measures.Table.Single(measure => measure.SystemKeyword == "millimetre");
        (millimetre.SystemKeyword, millimetre.Ratio) = ("centimetre", 2.54M);
        await measures.UpdateAsync(millimetre);
        (mug.Length, mug.Width, mug.Height, mug.Gtin) = (10, 10, 10, "00012345678905");
        await services.GetRequiredService<IRepository<Product>>().UpdateAsync(mug);

        // The mug queues as one row and the cup as its parent plus two combination rows, four rows
        // in all.
        var result = await UploadAsync(services, account, mug, cup);

        // Processed is 2 for the two products even though they hold four rows.
        Assert.Equal((2, 2, 0), (result.Processed, result.Succeeded, result.Failed));
        var listingService = services.GetRequiredService<TikTokShopListingService>();
        var httpClient = services.GetRequiredService<TikTokShopHttpClient>();
        foreach (var (product, skus) in new[] { (mug, new[] { "MUG-1" }), (cup, new[] { "CUP-1-BLACK", "CUP-1-WHITE" }) })
        {
            var rows = await listingService.GetListingsByProductAsync(product.Id, account.Id);
            // Every row, parent and combination alike, ends Submitted with the category that came
            // from the mapping.
            Assert.All(rows, row => Assert.Equal((TikTokShopListingStatus.Submitted, "600102"), (row.Status, row.CategoryId)));
            // All rows of one product carry a single non-empty TikTok product id.
            Assert.Single(rows.Select(row => row.TikTokProductId).Distinct(), id => !string.IsNullOrEmpty(id));
            var created = (await httpClient.GetProductAsync(account, rows[0].TikTokProductId)).Data;
            // The created TikTok product has one SKU per combination, or one for a simple product,
            // and the store SKUs become its seller SKUs, compared here in sorted order.
            Assert.Equal(skus, created.Skus.Select(sku => sku.SellerSku).Order());
            // Only non-parent rows are matched to a TikTok SKU, by both SKU id and seller SKU.
            Assert.All(rows.Where(row => !row.IsParent), row => Assert.Contains(created.Skus, sku => sku.Id == row.TikTokSkuId && sku.SellerSku == row.Sku));
            // The 14-digit GTIN goes out with identifier type GTIN, and the length is the 26
            // traced above.
            if (product == mug)
                Assert.Equal(("26", "GTIN"), (created.PackageDimensions?.Length, created.Skus[0].IdentifierCode?.Type));
        }
        var images = await services.GetRequiredService<IRepository<TikTokShopImage>>().Table.ToListAsync();
        // Two image records, one per product picture, each with a URI under the tts-img- prefix.
        Assert.Equal(2, images.Count);
        Assert.All(images, image => Assert.StartsWith("tts-img-", image.Uri));

        //a changed product is edited on TikTok Shop with the same SKU ids and pictures
        (mug.Name, mug.UpdatedOnUtc) = ("Maple & Pine enamel camping mug, forest green", DateTime.UtcNow);
        await services.GetRequiredService<IRepository<Product>>().UpdateAsync(mug);
        // The changed-listings query returns at most 10 rows; only the mug was updated, so the
        // edit pass below processes one row.
        var changed = await listingService.GetChangedListingsAsync(account.Id, 10);
        result = new TikTokShopRunResult();
        await TestStore.InvokeAsync<object>(services.GetRequiredService<TikTokShopManager>(), "UploadListingRowsAsync", account, changed, false, result);
        Assert.Equal((1, 1), (result.Processed, result.Succeeded));
        var mugRow = (await listingService.GetListingsByProductAsync(mug.Id, account.Id))[0];
        var edited = (await httpClient.GetProductAsync(account, mugRow.TikTokProductId)).Data;
        // The edit carries the new title and keeps the SKU id that the create gave the row.
        Assert.Equal((mug.Name, mugRow.TikTokSkuId), (edited.Title, edited.Skus.Single().Id));
        // Still two images: the edit reuses the uploaded pictures and adds no image record.
        Assert.Equal(2, await services.GetRequiredService<IRepository<TikTokShopImage>>().Table.CountAsync());
    }

    [Fact]
    public async Task TheExclusionPlaceholderOfAProductIsNeitherItsParentNorUploaded()
    {
        await using var app = new TestApp();
        var account = await ConnectAsync(app);
        using var scope = app.CreateScope();
        var services = scope.ServiceProvider;
        var cup = await AddProductAsync(services, account.Id, "CUP-4", colors: ["Black", "White"]);
        //the placeholder automatic mode left while the product was ineligible, then the queued parent whose combinations are added on upload
        var placeholder = await Insert(services, new TikTokShopListing { AccountId = account.Id, ProductId = cup.Id, Sku = TikTokShopDefaults.SkippedSkuPrefix + cup.Id, Status = TikTokShopListingStatus.Skipped });
        var parent = await Insert(services, new TikTokShopListing { AccountId = account.Id, ProductId = cup.Id, Sku = "CUP-4", IsParent = true, Status = TikTokShopListingStatus.Pending });

        var result = new TikTokShopRunResult();
        // Only the parent row is passed in; the placeholder is not part of the upload.
        await TestStore.InvokeAsync<object>(services.GetRequiredService<TikTokShopManager>(), "UploadListingRowsAsync", account, new List<TikTokShopListing> { parent }, true, result);

        Assert.Equal((1, 1), (result.Processed, result.Succeeded));
        // Keying by SKU works because the placeholder, CUP-4, CUP-4-BLACK and CUP-4-WHITE all
        // differ.
        var rows = (await services.GetRequiredService<TikTokShopListingService>().GetListingsByProductAsync(cup.Id, account.Id)).ToDictionary(row => row.Sku);
        // The placeholder stays Skipped and gets no TikTok product id.
        Assert.Equal((TikTokShopListingStatus.Skipped, null), (rows[placeholder.Sku].Status, rows[placeholder.Sku].TikTokProductId));
        Assert.All(rows.Values.Where(row => row != rows[placeholder.Sku]), row => Assert.Equal(TikTokShopListingStatus.Submitted, row.Status));
        // Three rows share the parent's product id: the parent and its two combinations, without
        // the placeholder.
        Assert.Equal(3, rows.Values.Count(row => row.TikTokProductId == rows["CUP-4"].TikTokProductId));
    }

    [Fact]
    public async Task RefreshesTheStatusOfASubmittedListing()
    {
        await using var app = new TestApp();
        var account = await ConnectAsync(app);
        using var scope = app.CreateScope();
        var services = scope.ServiceProvider;
        var cup = await AddProductAsync(services, account.Id, "CUP-2", colors: ["Black", "White"]);
        await UploadAsync(services, account, cup);
        var listingService = services.GetRequiredService<TikTokShopListingService>();
        // Index 0 is used as the parent here; refreshing it updates every row of the product, as
        // the checks below show.
        var parent = (await listingService.GetListingsByProductAsync(cup.Id, account.Id))[0];

        // A null return means the refresh reported no error.
        Assert.Null(await TestStore.InvokeAsync<string>(services.GetRequiredService<TikTokShopManager>(), "RefreshProductAsync", account, parent));

        var rows = await listingService.GetListingsByProductAsync(cup.Id, account.Id);
        // The TikTok status and audit status are stored as read, and the row status becomes
        // Active.
        Assert.All(rows, row => Assert.Equal((TikTokShopListingStatus.Active, "ACTIVATE", "APPROVED"), (row.Status, row.TikTokStatus, row.AuditStatus)));
        Assert.All(rows, row => Assert.NotNull(row.LastStatusCheckUtc));
    }

    [Fact]
    public async Task DeactivatesAListingOnTikTok()
    {
        await using var app = new TestApp();
        var account = await ConnectAsync(app);
        using var scope = app.CreateScope();
        var services = scope.ServiceProvider;
        var mug = await AddProductAsync(services, account.Id, "MUG-3");
        await UploadAsync(services, account, mug);
        var rows = await services.GetRequiredService<TikTokShopListingService>().GetListingsByProductAsync(mug.Id, account.Id);
        var httpClient = services.GetRequiredService<TikTokShopHttpClient>();

        //the work of DeactivateTikTokListingsAsync behind its gate: deactivate on TikTok, then mark the rows removed
        var response = await httpClient.DeactivateProductsAsync(account, [rows[0].TikTokProductId]);
        Assert.True(response.IsSuccess && response.Data.Errors.Count == 0);
        // The reason text is stored on the rows; the TikTok product's own status is read back
        // separately below.
        await TestStore.InvokeAsync<object>(services.GetRequiredService<TikTokShopManager>(), "MarkRemovedAsync", rows, "SELLER_DEACTIVATED");

        Assert.Equal(TikTokShopListingStatus.Removed, (await services.GetRequiredService<TikTokShopListingService>().GetListingsByIdsAsync([rows[0].Id]))[0].Status);
        Assert.Equal("SELLER_DEACTIVATED", (await httpClient.GetProductAsync(account, rows[0].TikTokProductId)).Data.Status);
    }

    [Fact]
    public async Task LinksExistingTikTokProductsBySku()
    {
        await using var app = new TestApp();
        var account = await ConnectAsync(app);
        using var scope = app.CreateScope();
        var services = scope.ServiceProvider;
        var saucepan = await AddProductAsync(services, account.Id, "SKU-1001");
        var manager = services.GetRequiredService<TikTokShopManager>();

        //the work of LinkExistingProductsAsync behind its gate: page the live TikTok products and link each by seller SKU
        var found = (await services.GetRequiredService<TikTokShopHttpClient>().SearchProductsAsync(account,
            new Api.SearchProductsRequest { Status = TikTokShopDefaults.ProductStatusActive }, null)).Data.Products;
        var outcomes = new List<bool?>();
        foreach (var product in found)
            outcomes.Add(await TestStore.InvokeAsync<bool?>(manager, "LinkProductAsync", account, product));

        // Only SKU-1001 exists in the store, so the first live product links (true) and the other
        // two return null.
        Assert.Equal(new bool?[] { true, null, null }, outcomes);
        var row = Assert.Single(await services.GetRequiredService<TikTokShopListingService>().GetListingsByProductAsync(saucepan.Id, account.Id));
        // The linked row takes its ids, price and quantity from the TikTok product and is Active
        // at once, with no upload.
        Assert.Equal(("SKU-1001", "1729500000000000101", "1729600000000000101", TikTokShopListingStatus.Active, 34.99M, 40),
            (row.Sku, row.TikTokProductId, row.TikTokSkuId, row.Status, row.LastPrice, row.LastQuantity));
        // Linking the same product a second time returns false.
        Assert.False(await TestStore.InvokeAsync<bool?>(manager, "LinkProductAsync", account, found[0]));

        //the upload's changed-rows step leaves the linked TikTok product as it is while the store product is unchanged
        var changed = await services.GetRequiredService<TikTokShopListingService>().GetChangedListingsAsync(account.Id, 10);
        await TestStore.InvokeAsync<object>(manager, "UploadListingRowsAsync", account, changed, false, new TikTokShopRunResult());
        var kept = (await services.GetRequiredService<TikTokShopHttpClient>().GetProductAsync(account, row.TikTokProductId)).Data;
        // The TikTok product keeps its own category 600101 and its brand; the 600102 mapping saved
        // for the store category does not replace them.
        Assert.Equal(("600101", "7000000000000000002"), (kept.CategoryChains?.Last().Id, kept.Brand?.Id));
    }

    [Fact]
    public async Task FailedListingsAreRetriedByTheScheduleUntilAbandoned()
    {
        await using var store = await TestStore.CreateAsync();
        var manager = store.Get<TikTokShopManager>();
        var account = new TikTokShopAccount { Name = "Shop" };
        var rows = new List<TikTokShopListing>
        {
            await store.InsertAsync(new TikTokShopListing { AccountId = 1, ProductId = 1, Sku = "A", IsParent = true }),
            await store.InsertAsync(new TikTokShopListing { AccountId = 1, ProductId = 1, CombinationId = 2, Sku = "A-2" })
        };
        // Fails both rows together with the error text "Timeout"; permanent chooses between a
        // scheduled retry and none.
        async Task Fail(bool permanent) => await TestStore.InvokeAsync<object>(manager, "FailListingAsync", account, rows, "Timeout", null, null, permanent);

        // Each of attempts 1 to RetryDelays.Length − 1 leaves Error and sets the next try
        // RetryDelays[attempt − 1] ahead, allowing one extra minute. With four delays, for
        // example, three failures are retried and the fourth abandons.
        for (var attempt = 1; attempt < TikTokShopDefaults.RetryDelays.Length; attempt++)
        {
            var before = DateTime.UtcNow;
            await Fail(false);
            Assert.All(rows, row => Assert.Equal((TikTokShopListingStatus.Error, attempt, "Timeout"), (row.Status, row.Attempts, row.LastError)));
            // Checking the combination row shows that the retry time is written to child rows too,
            // not only to the parent.
            Assert.InRange(rows[1].NextAttemptOnUtc.Value - before, TikTokShopDefaults.RetryDelays[attempt - 1], TikTokShopDefaults.RetryDelays[attempt - 1].Add(TimeSpan.FromMinutes(1)));
        }

        // One failure past the delay list abandons both rows and clears their next attempt time.
        await Fail(false);
        Assert.All(rows, row => Assert.Equal((TikTokShopListingStatus.Abandoned, null), (row.Status, row.NextAttemptOnUtc)));

        // Only the parent's count is reset, yet both rows end at 1. A permanent failure sets Error
        // without any retry time.
        rows[0].Attempts = 0;
        await Fail(true);
        Assert.All(rows, row => Assert.Equal((TikTokShopListingStatus.Error, 1, null), (row.Status, row.Attempts, row.NextAttemptOnUtc)));
    }

    [Fact]
    public void SkusMustBeFilledShortAndWithoutSpaces()
    {
        var account = new TikTokShopAccount { Region = "US" };

        // Null means valid; hyphens, underscores, dots and mixed case all pass.
        Assert.Null(TikTokShopListingBuilder.ValidateSku(account, "MUG-1_blue.2"));
        Assert.Equal("SKU is empty.", TikTokShopListingBuilder.ValidateSku(account, ""));
        Assert.Contains("contains whitespaces", TikTokShopListingBuilder.ValidateSku(account, "MUG 1"));
        // MaxSkuLength itself is allowed and one character more is rejected, so the limit is
        // inclusive.
        Assert.Contains("too long", TikTokShopListingBuilder.ValidateSku(account, new string('A', TikTokShopDefaults.MaxSkuLength + 1)));
        Assert.Null(TikTokShopListingBuilder.ValidateSku(account, new string('A', TikTokShopDefaults.MaxSkuLength)));
    }

    [Fact]
    public async Task IneligibleProductsAreNotQueued()
    {
        await using var store = await TestStore.CreateAsync();
        var services = store.Scope.ServiceProvider;
        var manager = store.Get<TikTokShopManager>();
        var account = await store.InsertAsync(new TikTokShopAccount { Name = "Shop", StoreId = 1, Region = "US", ProductKey = ProductKey.Sku });
        // Calls the eligibility check directly; null means the product can be listed.
        async Task<string> Reason(Product product) => await TestStore.InvokeAsync<string>(manager, "GetIneligibilityReasonAsync", account, product);

        var ok = await AddProductAsync(services, account.Id, "OK-1");
        Assert.Null(await Reason(ok));
        Assert.Equal("Product does not exist", await Reason(null));
        // Each made-up product fails a single check. The grouped product is published but not
        // visible individually and still reports its type, so the type check comes before
        // visibility.
        Assert.Equal("Product is not published", await Reason(new Product { ProductType = ProductType.SimpleProduct, VisibleIndividually = true }));
        Assert.Equal("Only simple products can be listed", await Reason(new Product { ProductType = ProductType.GroupedProduct, Published = true }));
        Assert.Equal("Product is not visible individually", await Reason(new Product { ProductType = ProductType.SimpleProduct, Published = true }));

        var noPicture = await AddProductAsync(services, account.Id, "NOPIC-1", picture: false);
        var noCategory = await AddProductAsync(services, account.Id, "NOCAT-1", category: false);
        // Three products go in and one is queued; the errors follow the input order and name each
        // product with its reason.
        var (queued, errors) = await manager.EnqueueProductsAsync(account.Id, [ok.Id, noPicture.Id, noCategory.Id]);

        Assert.Equal(1, queued);
        Assert.Equal(new[] { $"Product '{noPicture.Name}' ({noPicture.Id}) skipped: Product has no picture", $"Product '{noCategory.Name}' ({noCategory.Id}) skipped: No TikTok category is mapped for the product" }, errors);
        // In manual queueing a rejected product gets no listing row at all, unlike automatic mode
        // below.
        Assert.Empty(await store.Get<TikTokShopListingService>().GetListingsByProductAsync(noPicture.Id, account.Id));
    }

    [Fact]
    public async Task AutomaticModeQueuesEligibleProductsAndSetsTheOthersAside()
    {
        await using var store = await TestStore.CreateAsync();
        var services = store.Scope.ServiceProvider;
        var manager = store.Get<TikTokShopManager>();
        var listingService = store.Get<TikTokShopListingService>();
        var account = await store.InsertAsync(new TikTokShopAccount { Name = "Shop", StoreId = 1, Region = "US", ProductKey = ProductKey.Sku, ListingMode = ListingMode.Automatic });
        var ok = await AddProductAsync(services, account.Id, "AUTO-1");
        var bare = await AddProductAsync(services, account.Id, "AUTO-2", picture: false);

        // Run twice to show a repeat run adds no second row for either product.
        await TestStore.InvokeAsync<object>(manager, "EnqueueAutomaticAsync", account);
        await TestStore.InvokeAsync<object>(manager, "EnqueueAutomaticAsync", account);

        // Only the eligible product has a row waiting to upload.
        Assert.Equal(new[] { ok.Id }, (await listingService.GetListingsToUploadAsync(account.Id, DateTime.UtcNow, 10)).Select(row => row.ProductId));
        var aside = Assert.Single(await listingService.GetListingsByProductAsync(bare.Id, account.Id));
        // The ineligible product gets one Skipped row whose LastError is the same text manual
        // queueing returns as an error.
        Assert.Equal((TikTokShopListingStatus.Skipped, $"Product '{bare.Name}' ({bare.Id}) skipped: Product has no picture"), (aside.Status, aside.LastError));
    }
}
