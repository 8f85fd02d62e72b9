/*
 * Checks the queue and count queries of TikTokShopListingService and TikTokShopOrderService
 * against rows inserted into a fresh test store. Each query is given the fixed instant _now, or a
 * cutoff derived from it, so due times, retry dates and age windows are the same on every run. The
 * tests check which rows each query selects, how results relate to products and stores, and the
 * status counts per account.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopServicesTests
{
    /// <summary>
    /// Queries take "now" as an argument, so a fixed instant keeps every due and cutoff comparison
    /// reproducible.
    /// </summary>
    private static readonly DateTime _now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The default SKU combines product and combination ids, for example Row(3, …) gives "P3-0",
    /// which keeps the SKUs distinct across rows.
    /// </summary>
    private static TikTokShopListing Row(int productId, TikTokShopListingStatus status, int combinationId = 0, string sku = null) => new()
    {
        AccountId = 1, ProductId = productId, CombinationId = combinationId, Sku = sku ?? $"P{productId}-{combinationId}", Status = status,
        CreatedOnUtc = _now, UpdatedOnUtc = _now
    };

    [Fact]
    public async Task ListingQueuesSelectWhatIsDueByProduct()
    {
        await using var store = await TestStore.CreateAsync();
        var service = store.Get<TikTokShopListingService>();
        await store.InsertAsync(Row(1, TikTokShopListingStatus.Pending));
        await store.InsertAsync(Row(1, TikTokShopListingStatus.Pending, 11));
        await store.InsertAsync(Row(2, TikTokShopListingStatus.Error)); //no retry date: failed for good
        var due = await store.InsertAsync(Row(3, TikTokShopListingStatus.Error));
        // The retry date is set after the insert and saved through UpdateListingAsync, so the
        // update path is what stores it.
        due.NextAttemptOnUtc = _now.AddMinutes(-1);
        await service.UpdateListingAsync(due);
        var later = await store.InsertAsync(Row(4, TikTokShopListingStatus.Error));
        later.NextAttemptOnUtc = _now.AddMinutes(5);
        await service.UpdateListingAsync(later);
        var otherAccount = Row(5, TikTokShopListingStatus.Pending);
        otherAccount.AccountId = 2;
        await store.InsertAsync(otherAccount);

        var upload = await service.GetListingsToUploadAsync(1, _now, 10);
        // Product 1's two pending rows and product 3's overdue error row are returned. Product 2
        // has no retry date, product 4 is due in five minutes and product 5 belongs to account 2,
        // so all three are left out.
        Assert.Equal(new[] { (1, 0), (1, 11), (3, 0) }, upload.Select(r => (r.ProductId, r.CombinationId)));
        // With a limit of 1, the result covers a single product.
        Assert.Single((await service.GetListingsToUploadAsync(1, _now, 1)).Select(r => r.ProductId).Distinct());

        var counts = await service.GetStatusCountsAsync();
        // Counts are grouped by account and status. Account 1 has three Error rows (products 2, 3
        // and 4), whatever their retry dates.
        Assert.Contains((1, TikTokShopListingStatus.Pending, 2), counts);
        Assert.Contains((1, TikTokShopListingStatus.Error, 3), counts);
        Assert.Contains((2, TikTokShopListingStatus.Pending, 1), counts);
    }

    [Fact]
    public async Task RefreshAndAutomaticQueuesFollowProductsAndStores()
    {
        await using var store = await TestStore.CreateAsync();
        var service = store.Get<TikTokShopListingService>();
        // changed was edited at _now and unchanged two days earlier, which is set against each
        // listing's LastStatusCheckUtc below.
        var changed = await store.InsertAsync(new Product { Name = "Changed", ProductType = ProductType.SimpleProduct, UpdatedOnUtc = _now });
        var unchanged = await store.InsertAsync(new Product { Name = "Unchanged", ProductType = ProductType.SimpleProduct, UpdatedOnUtc = _now.AddDays(-2) });
        // The next two products are limited to stores, and the StoreMapping rows tie one to store
        // 1 and the other to store 2.
        var otherStore = await store.InsertAsync(new Product { Name = "Other store", ProductType = ProductType.SimpleProduct, LimitedToStores = true });
        var thisStore = await store.InsertAsync(new Product { Name = "This store", ProductType = ProductType.SimpleProduct, LimitedToStores = true });
        await store.InsertAsync(new StoreMapping { EntityName = nameof(Product), EntityId = thisStore.Id, StoreId = 1 });
        await store.InsertAsync(new StoreMapping { EntityName = nameof(Product), EntityId = otherStore.Id, StoreId = 2 });
        await store.InsertAsync(new Product { Name = "Grouped", ProductTypeId = (int)ProductType.GroupedProduct });
        foreach (var product in new[] { changed, unchanged })
        {
            var row = Row(product.Id, TikTokShopListingStatus.Active);
            row.SubmittedOnUtc = _now.AddDays(-1);
            row.TikTokProductId = "T" + product.Id;
            // changed was last checked three days ago, before its edit. unchanged was checked at
            // _now, after its edit.
            row.LastStatusCheckUtc = product == changed ? _now.AddDays(-3) : _now;
            await store.InsertAsync(row);
        }

        // Only the listing whose product was edited after its last check, and whose check is older
        // than the one-day cutoff, is returned for refresh.
        Assert.Equal(new[] { changed.Id }, (await service.GetListingsToRefreshAsync(1, _now.AddDays(-1), 10)).Select(r => r.ProductId));
        // For store 1 only thisStore is returned. changed and unchanged already have listing rows,
        // otherStore is mapped to store 2, and the grouped product is left out as well.
        Assert.Equal(new[] { thisStore.Id }, await service.GetProductIdsToListAsync(new TikTokShopAccount { Id = 1, StoreId = 1 }, 10));
    }

    [Fact]
    public async Task OrderQueuesAndSearchFilter()
    {
        await using var store = await TestStore.CreateAsync();
        var service = store.Get<TikTokShopOrderService>();
        // OrderId = id.Length gives distinct values: pending 7, cancelled 9, failed-due 10,
        // failed-later 12. UpdatedOnUtc lies ten days back, older than the seven-day cutoff passed
        // to reconciliation.
        TikTokShopOrder Order(string id, TikTokShopTrackingStatus tracking) => new()
        {
            AccountId = 1, TikTokOrderId = id, OrderId = id.Length, ImportStatus = TikTokShopOrderImportStatus.Imported, TrackingStatus = tracking,
            TikTokStatus = "AWAITING_SHIPMENT", CreateTimeUtc = _now, CreatedOnUtc = _now.AddDays(-100), UpdatedOnUtc = _now.AddDays(-10)
        };
        await service.InsertAsync(Order("pending", TikTokShopTrackingStatus.Pending));
        var failedDue = Order("failed-due", TikTokShopTrackingStatus.Failed);
        failedDue.NextTrackingAttemptOnUtc = _now.AddMinutes(-1);
        await service.InsertAsync(failedDue);
        var failedLater = Order("failed-later", TikTokShopTrackingStatus.Failed);
        failedLater.NextTrackingAttemptOnUtc = _now.AddHours(1);
        await service.InsertAsync(failedLater);
        var cancelled = Order("cancelled", TikTokShopTrackingStatus.NotRequired);
        cancelled.TikTokStatus = TikTokShopDefaults.StatusCancelled;
        await service.InsertAsync(cancelled);

        // Sorting and then reversing makes the check independent of query order: "pending" sorts
        // after "failed-due", so it comes first. failed-later is not due for an hour and cancelled
        // needs no tracking, so both are excluded.
        Assert.Equal(new[] { "pending", "failed-due" }, (await service.GetOrdersForTrackingAsync(1, _now, 10)).Select(o => o.TikTokOrderId).Order().Reverse());
        Assert.DoesNotContain("cancelled", (await service.GetOrdersForReconciliationAsync(1, _now.AddDays(-7), 10)).Select(o => o.TikTokOrderId));
        // The three orders other than the cancelled one remain.
        Assert.Equal(3, (await service.GetOrdersForReconciliationAsync(1, _now.AddDays(-7), 10)).Count);
        // Filtering on Imported, Failed tracking and the text "failed" returns both failed orders,
        // whether or not their retry is due. They are sorted here before comparison.
        Assert.Equal(new[] { "failed-due", "failed-later" }, (await service.SearchAsync(0, TikTokShopOrderImportStatus.Imported, TikTokShopTrackingStatus.Failed, "failed", null, _now, _now, false, 0, 10)).Select(o => o.TikTokOrderId).Order());
    }
}
