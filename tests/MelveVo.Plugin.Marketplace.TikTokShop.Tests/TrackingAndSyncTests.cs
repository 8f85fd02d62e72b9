/*
 * End-to-end tests built on OrderTests.CreateAsync, which returns a running app and an account,
 * and OrderTests.ImportAsync, which imports the sample orders. Each step resolves services from
 * its own DI scope and reads records fresh from the repositories. The tests post admin ship
 * requests, call public manager methods, and reach private manager methods by reflection through
 * TestStore.InvokeAsync. They cover queuing tracking after a shipment, the licence gate, resolving
 * the shipping provider, the failure retry schedule, and sending only changed prices and
 * quantities.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TrackingAndSyncTests
{
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Reads straight from the repository table, so each call sees the latest saved state. Single
    /// throws if there is no record, or more than one, for the id.
    /// </summary>
    private static TikTokShopOrder Record(IServiceScope scope, string tikTokOrderId)
        => Get<IRepository<TikTokShopOrder>>(scope).Table.Single(record => record.TikTokOrderId == tikTokOrderId);

    [Fact]
    public async Task AShippedOrderIsQueuedAndItsTrackingSentBehindTheGate()
    {
        var (app, account) = await OrderTests.CreateAsync(account => account.DefaultShippingProvider = "UPS");
        await using var _ = app;
        await OrderTests.ImportAsync(app, account);
        int orderId;
        using (var scope = app.CreateScope())
        {
            // The record is set to Failed with three attempts first, so the test can see the
            // shipment reset both values.
            var record = Record(scope, OrderTests.FirstOrder);
            record.TrackingStatus = TikTokShopTrackingStatus.Failed;
            record.TrackingAttempts = 3;
            await Get<IRepository<TikTokShopOrder>>(scope).UpdateAsync(record);
            orderId = record.OrderId;
        }

        await app.PostAsync($"/Admin/Order/Ship/{orderId}", ("trackingNumber", "1Z999AA10123456784"));

        using var check = app.CreateScope();
        var queued = Record(check, OrderTests.FirstOrder);
        // Shipping the order re-queued tracking as Pending and reset the attempts to zero.
        Assert.Equal((TikTokShopTrackingStatus.Pending, 0), (queued.TrackingStatus, queued.TrackingAttempts));
        var manager = Get<TikTokShopManager>(check);
        // The public SendTrackingNowAsync stops at the licence gate with only the licence message,
        // so the sending path is exercised through the private method below.
        Assert.Equal(new[] { await Get<TestDataPlugin>(check).GetMessageAboutLicenceAsync() }, (await manager.SendTrackingNowAsync([queued.Id])).Errors);

        // The account is re-read in this scope before the private call.
        account = await Get<TikTokShopAccountService>(check).GetAccountByIdAsync(account.Id);
        var (sent, error) = await TestStore.InvokeAsync<(int, string)>(manager, "SendOrderTrackingAsync", account, queued);
        // One shipment sent, and no error.
        Assert.Equal((1, null), (sent, error));
        Assert.Equal(TikTokShopTrackingStatus.Shipped, Record(check, OrderTests.FirstOrder).TrackingStatus);
        // The package id comes from the imported order item, and its detail is read back from the
        // fake marketplace to see what was sent.
        var packageId = Get<IRepository<TikTokShopOrderItem>>(check).Table.First(item => item.TikTokOrderId == queued.Id).PackageId;
        var package = await Get<TikTokShopHttpClient>(check).GetPackageDetailAsync(account, packageId);
        Assert.Equal(("1Z999AA10123456784", "6700000000000000001"), (package.Data.TrackingNumber, package.Data.ShippingProviderId));

        //a second shipment after the tracking was sent leaves the record as it is
        await app.PostAsync($"/Admin/Order/Ship/{orderId}", ("trackingNumber", "1Z999AA10123456785"));
        // The record stays Shipped after the second shipment.
        Assert.Equal(TikTokShopTrackingStatus.Shipped, Record(check, OrderTests.FirstOrder).TrackingStatus);
    }

    [Fact]
    public async Task TheProviderComesFromTheMappingTheDefaultOrNowhere()
    {
        var (app, account) = await OrderTests.CreateAsync();
        await using var _ = app;
        await OrderTests.ImportAsync(app, account);
        using var scope = app.CreateScope();
        var manager = Get<TikTokShopManager>(scope);
        var record = Record(scope, OrderTests.FirstOrder);
        var order = await Get<IRepository<Order>>(scope).GetByIdAsync(record.OrderId);
        // Both account fields are overwritten in memory before each call, so every case starts
        // from only the mapping and default it passes.
        async Task<(string Provider, string Error)> ResolveAsync(string mapping, string fallback)
        {
            account.CarrierMapping = mapping;
            account.DefaultShippingProvider = fallback;
            var (provider, error) = await TestStore.InvokeAsync<(Api.ShippingProvider, string)>(manager, "ResolveProviderAsync", account, record, order);
            return (provider?.Name, error);
        }

        // A mapping entry for the order's shipping method wins over the default.
        Assert.Equal("USPS", (await ResolveAsync($"{order.ShippingMethod}=USPS", "UPS")).Provider);
        // With no matching mapping the default is used, and "ups" resolves to the provider named
        // "UPS", so case does not matter there.
        Assert.Equal("UPS", (await ResolveAsync("Other method=USPS", "ups")).Provider);
        // With neither a mapping nor a default, no provider is resolved.
        Assert.Null((await ResolveAsync(null, null)).Provider);
        // A default of "DHL" produces an error instead of a provider.
        Assert.NotNull((await ResolveAsync(null, "DHL")).Error);
    }

    [Fact]
    public async Task FailedTrackingIsRetriedOnTheScheduleThenAbandoned()
    {
        await using var store = await TestStore.CreateAsync();
        var manager = store.Get<TikTokShopManager>();
        // AccountId is left at 0, which is why the tracking queries below ask for account 0.
        var record = await store.InsertAsync(new TikTokShopOrder { TikTokOrderId = "1", ImportStatus = TikTokShopOrderImportStatus.Imported, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });

        // A failure with false as the last argument marks the record Failed and schedules a retry
        // four to five minutes ahead, which is not yet due at the current time.
        await TestStore.InvokeAsync(manager, "FailTrackingAsync", record, "timeout", false);
        Assert.Equal(TikTokShopTrackingStatus.Failed, record.TrackingStatus);
        Assert.InRange(record.NextTrackingAttemptOnUtc.Value - DateTime.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        Assert.Empty(await store.Get<TikTokShopOrderService>().GetOrdersForTrackingAsync(0, DateTime.UtcNow, 10));

        // With true the retry date is cleared, so the record is not picked up even a year later.
        await TestStore.InvokeAsync(manager, "FailTrackingAsync", record, "bad tracking", true);
        Assert.Equal((TikTokShopTrackingStatus.Failed, (DateTime?)null), (record.TrackingStatus, record.NextTrackingAttemptOnUtc));
        Assert.Empty(await store.Get<TikTokShopOrderService>().GetOrdersForTrackingAsync(0, DateTime.UtcNow.AddYears(1), 10));

        // One attempt short of RetryDelays.Length, the next failure uses up the schedule and the
        // record becomes Abandoned.
        record.TrackingAttempts = TikTokShopDefaults.RetryDelays.Length - 1;
        await TestStore.InvokeAsync(manager, "FailTrackingAsync", record, "timeout", false);
        Assert.Equal(TikTokShopTrackingStatus.Abandoned, record.TrackingStatus);
    }

    [Fact]
    public async Task OnlyChangedPricesAndQuantitiesAreSentAndStored()
    {
        var (app, account) = await OrderTests.CreateAsync(account =>
        {
            account.UploadPrices = true;
            account.UploadQuantities = true;
        });
        await using var _ = app;
        using var scope = app.CreateScope();
        // The warehouse id is saved to the account; the reply checked below carries the synced
        // quantity in a single inventory entry.
        account.WarehouseId = "7200000000000000001";
        await Get<TikTokShopAccountService>(scope).UpdateAccountAsync(account);
        var products = Get<IRepository<Product>>(scope).Table.ToList().ToDictionary(product => product.Sku);
        foreach (var product in products.Values)
        {
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStock;
            (product.Price, product.StockQuantity) = product.Sku == "SKU-1001" ? (29.99M, 7) : (product.Price, product.StockQuantity);
            await Get<IRepository<Product>>(scope).UpdateAsync(product);
        }
        // SKU-1001 has no last sent price or quantity. SKU-1002 records 10 and 50 as last sent.
        foreach (var (sku, number) in new[] { ("SKU-1001", "101"), ("SKU-1002", "102") })
            await Get<IRepository<TikTokShopListing>>(scope).InsertAsync(new TikTokShopListing
            {
                AccountId = account.Id, ProductId = products[sku].Id, Sku = sku, Status = TikTokShopListingStatus.Active, TikTokStatus = TikTokShopDefaults.ProductStatusActive,
                TikTokProductId = "1729500000000000" + number, TikTokSkuId = "1729600000000000" + number,
                LastPrice = sku == "SKU-1002" ? 10 : null, LastQuantity = sku == "SKU-1002" ? 50 : null, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
            });
        account = await Get<TikTokShopAccountService>(scope).GetAccountByIdAsync(account.Id);
        var result = new TikTokShopRunResult();

        await TestStore.InvokeAsync(Get<TikTokShopManager>(scope), "SyncAccountPriceQuantityAsync", account, null, 10, false, result);

        // Only one of the two listings was processed, and it succeeded.
        Assert.Equal((1, 1, 0), (result.Processed, result.Succeeded, result.Failed));
        var client = Get<TikTokShopHttpClient>(scope);
        var sentSku = (await client.GetProductAsync(account, "1729500000000000101")).Data.Skus.Single();
        // The fake marketplace now holds 29.99 and 7 for the SKU that was sent.
        Assert.Equal(("29.99", 7), (sentSku.Price.Amount, sentSku.Inventory.Single().Quantity));
        var unchangedSku = (await client.GetProductAsync(account, "1729500000000000102")).Data.Skus.Single();
        // The other SKU still holds 12.50 and 120, so no update was sent for it.
        Assert.Equal(("12.50", 120), (unchangedSku.Price.Amount, unchangedSku.Inventory.Single().Quantity));
        var listing = Get<IRepository<TikTokShopListing>>(scope).Table.Single(row => row.Sku == "SKU-1001");
        // After a successful send, the values sent are stored as LastPrice and LastQuantity.
        Assert.Equal((29.99M, 7), (listing.LastPrice, listing.LastQuantity));
    }
}
