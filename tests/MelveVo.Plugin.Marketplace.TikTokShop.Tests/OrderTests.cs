/*
 * Covers order import for a TikTok Shop account. CreateAsync connects an account with import,
 * cancellation and tracking options turned on and seeds the store products whose SKUs the orders
 * name. ImportAsync then runs the import, reconcile and cancellation-sending steps in that order,
 * as the import job does. The facts check that store orders are created once with currency
 * conversion, that unknown SKUs follow the account's setting, that cancellations move in both
 * directions, that the scheduled task cleans old buyer data and logs, and what the admin orders
 * screen shows. Each fact owns its TestApp and disposes it with await using.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class OrderTests
{
    /// <summary>
    /// TikTok order ids the assertions look records up by; CancelledByBuyer is the order carrying a
    /// buyer cancellation request.
    /// </summary>
    internal const string FirstOrder = "5764000000000000001", CancelledByBuyer = "5764000000000000002", ThirdOrder = "5764000000000000003";

    /// <summary>
    /// A connected account importing orders, and the store products the seed orders name
    /// </summary>
    internal static async Task<(TestApp App, TikTokShopAccount Account)> CreateAsync(Action<TikTokShopAccount> configure = null, params string[] skus)
    {
        // The app is returned without being disposed; the caller takes ownership with await using.
        var app = new TestApp();
        var account = await app.ConnectAccountAsync(account =>
        {
            account.ImportOrders = true;
            account.ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-30);
            account.UseOneCustomerForAllOrders = true;
            account.VirtualCustomerEmail = "tiktok@yourstore.com";
            account.AcceptCancellationRequests = true;
            account.CancelOnTikTokShop = true;
            account.UploadTracking = true;
            // configure runs after the defaults, so a fact can override any of them, as the theory
            // does with AcceptCancellationRequests.
            configure?.Invoke(account);
        });
        using var scope = app.CreateScope();
        // Without explicit SKUs the three default ones are seeded, each priced 10 with 50 in
        // stock.
        foreach (var sku in skus.Any() ? skus : ["SKU-1001", "SKU-1002", "SKU-1003"])
            await scope.ServiceProvider.GetRequiredService<IRepository<Product>>().InsertAsync(new Product
            {
                Name = sku, Sku = sku, ProductType = ProductType.SimpleProduct, Published = true, VisibleIndividually = true, Price = 10, StockQuantity = 50
            });
        return (app, account);
    }

    /// <summary>
    /// The import job's work behind its licence gate, as ImportOrdersAsync runs it for an account
    /// </summary>
    internal static async Task<TikTokShopRunResult> ImportAsync(TestApp app, TikTokShopAccount account)
    {
        using var scope = app.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<TikTokShopManager>();
        // The account is reloaded in this scope so each run works from what earlier runs saved.
        account = await scope.ServiceProvider.GetRequiredService<TikTokShopAccountService>().GetAccountByIdAsync(account.Id);
        var result = new TikTokShopRunResult();
        // Import, then reconcile, then send cancellations, all on one scope. The store
        // cancellation fact depends on the last step running after an earlier run created the
        // order.
        await TestStore.InvokeAsync(manager, "ImportAccountOrdersAsync", account, result);
        await TestStore.InvokeAsync(manager, "ReconcileOrdersAsync", account);
        await TestStore.InvokeAsync(manager, "SendCancellationsAsync", account);
        return result;
    }

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task ImportCreatesStoreOrdersOnceAndApprovesTheBuyerCancellation()
    {
        var (app, account) = await CreateAsync();
        await using var _ = app;
        using (var setup = app.CreateScope()) //the store's primary currency is the euro; the buyers pay in US dollars, 2 to the euro
        {
            // With this currency at rate 0.5 as primary, a 93.76 order is stored as 46.88 with
            // CurrencyRate 2, and a 69.98 line as 34.99.
            var euro = new Nop.Core.Domain.Directory.Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.5M, Published = true };
            await Get<IRepository<Nop.Core.Domain.Directory.Currency>>(setup).InsertAsync(euro);
            await Get<ISettingService>(setup).SaveSettingAsync(new Nop.Core.Domain.Directory.CurrencySettings { PrimaryStoreCurrencyId = euro.Id, PrimaryExchangeRateCurrencyId = euro.Id });
        }

        var first = await ImportAsync(app, account);
        await Task.Delay(1100); //the window of the next run ends at the whole second it starts in
        await ImportAsync(app, account);

        // These counts come from the first run; the checks below show that the second run created
        // no further records or orders.
        Assert.Equal((3, 3, 0), (first.Processed, first.Succeeded, first.Failed));
        using var scope = app.CreateScope();
        var records = Get<IRepository<TikTokShopOrder>>(scope).Table.ToList().ToDictionary(record => record.TikTokOrderId);
        Assert.Equal(3, records.Count);
        Assert.All(records.Values, record => Assert.Equal(TikTokShopOrderImportStatus.Imported, record.ImportStatus));
        var orders = Get<IRepository<Order>>(scope).Table.ToList();
        Assert.Equal(3, orders.Count);
        // All three orders share one customer because UseOneCustomerForAllOrders is on.
        Assert.Single(orders.Select(order => order.CustomerId).Distinct());

        var order = orders.Single(order => order.Id == records[FirstOrder].OrderId);
        var items = await Get<Nop.Services.Orders.IOrderService>(scope).GetOrderItemsAsync(order.Id);
        Assert.Equal(new[] { 1, 2 }, items.Select(item => item.Quantity).Order());
        Assert.Equal((93.76M / 2, 2M, 69.98M / 2), (order.OrderTotal, order.CurrencyRate, items.Single(item => item.Quantity == 2).PriceInclTax));
        Assert.Equal((OrderStatus.Processing, Nop.Core.Domain.Payments.PaymentStatus.Paid), (order.OrderStatus, order.PaymentStatus));
        Assert.NotNull(await Get<IRepository<Address>>(scope).GetByIdAsync(order.ShippingAddressId));
        // Three TikTok item records for the first order, against store order items with quantities
        // 1 and 2.
        Assert.Equal(3, Get<IRepository<TikTokShopOrderItem>>(scope).Table.Count(item => item.TikTokOrderId == records[FirstOrder].Id));

        var cancelled = records[CancelledByBuyer];
        // The buyer's request was approved, leaving the cancel id set and tracking not required.
        Assert.Equal(("4035000000000000001", TikTokShopTrackingStatus.NotRequired), (cancelled.CancelId, cancelled.TrackingStatus));
        Assert.Equal(TikTokShopDefaults.StatusCancelled, cancelled.TikTokStatus); //the second run updated the record
        // The approval leaves a note on the store order, matched here by part of its text.
        Assert.Contains(await Get<Nop.Services.Orders.IOrderService>(scope).GetOrderNotesByOrderIdAsync(cancelled.OrderId), note => note.Note.Contains("potwierdzony"));
    }

    [Theory]
    [InlineData(UnknownProductBehaviour.SkipOrder)]
    [InlineData(UnknownProductBehaviour.CreateUnpublishedProduct)]
    [InlineData(UnknownProductBehaviour.UseOneVirtualProduct)]
    public async Task AnUnknownSkuFollowsTheAccountAndABuyerCancellationWaitsForTheAdministrator(UnknownProductBehaviour behaviour)
    {
        // Only SKU-1002 and SKU-1003 are seeded, so the first order's SKU-1001 is unknown, and
        // cancellation requests are left to the administrator.
        var (app, account) = await CreateAsync(account =>
        {
            account.UnknownProductBehaviour = behaviour;
            account.AcceptCancellationRequests = false;
        }, "SKU-1002", "SKU-1003");
        await using var _ = app;

        var result = await ImportAsync(app, account);

        using var scope = app.CreateScope();
        var record = Get<IRepository<TikTokShopOrder>>(scope).Table.Single(record => record.TikTokOrderId == FirstOrder);
        var products = Get<IRepository<Product>>(scope).Table.ToList();
        if (behaviour == UnknownProductBehaviour.SkipOrder)
            Assert.Equal((TikTokShopOrderImportStatus.Blocked, 0, 2, 1), (record.ImportStatus, record.OrderId, result.Succeeded, result.Skipped));
        else
        {
            Assert.Equal(TikTokShopOrderImportStatus.Imported, record.ImportStatus);
            // Otherwise exactly one new unpublished product is added for the unknown SKU, and with
            // one virtual product its SKU is TIKTOKSHOP.
            var added = Assert.Single(products, product => product.Sku is not ("SKU-1002" or "SKU-1003"));
            Assert.False(added.Published);
            if (behaviour == UnknownProductBehaviour.UseOneVirtualProduct)
                Assert.Equal("TIKTOKSHOP", added.Sku);
        }

        var waiting = Get<IRepository<TikTokShopOrder>>(scope).Table.Single(record => record.TikTokOrderId == CancelledByBuyer);
        Assert.Equal("4035000000000000001", waiting.CancelId);
        // With acceptance off, the request is recorded and a note asks for the administrator's
        // decision.
        Assert.Contains(await Get<Nop.Services.Orders.IOrderService>(scope).GetOrderNotesByOrderIdAsync(waiting.OrderId), note => note.Note.Contains("Wymagana decyzja administratora"));
    }

    [Fact]
    public async Task AStoreCancellationIsSentOnTheNextRun()
    {
        var (app, account) = await CreateAsync();
        await using var _ = app;
        await ImportAsync(app, account);
        int orderId;
        using (var scope = app.CreateScope())
            orderId = Get<IRepository<TikTokShopOrder>>(scope).Table.Single(record => record.TikTokOrderId == ThirdOrder).OrderId;

        // The admin cancel action cancels the store order; the next run's SendCancellationsAsync
        // sends it to TikTok Shop and stores the cancel id.
        await app.PostAsync($"/Admin/Order/Cancel/{orderId}");
        await ImportAsync(app, account);

        using (var scope = app.CreateScope())
        {
            var record = Get<IRepository<TikTokShopOrder>>(scope).Table.Single(record => record.TikTokOrderId == ThirdOrder);
            Assert.False(string.IsNullOrEmpty(record.CancelId));
            Assert.Equal(TikTokShopTrackingStatus.NotRequired, record.TrackingStatus);
        }
        Assert.Contains("TikTok Shop cancel accepted", await app.GetStringAsync($"/Admin/Order/Edit/{orderId}"));
    }

    [Fact]
    public async Task TheImportTaskAnswersTheLicenceAndCleansBuyerDataAndOldLogs()
    {
        var (app, account) = await CreateAsync();
        await using var _ = app;
        await ImportAsync(app, account);
        int taskId;
        using (var scope = app.CreateScope())
        {
            // Both retention windows are 30 days; the first order's record and one log entry are
            // backdated 31 days, so only they fall outside.
            await Get<ISettingService>(scope).SaveSettingAsync(new TikTokShopMarketplaceSettings { PiiRetentionDays = 30, LogRetentionDays = 30, MaxAttempts = 9, ListingsPerRun = 1, PriceQuantityPerRun = 1 });
            var orders = Get<IRepository<TikTokShopOrder>>(scope);
            var old = orders.Table.Single(record => record.TikTokOrderId == FirstOrder);
            old.CreatedOnUtc = DateTime.UtcNow.AddDays(-31);
            await orders.UpdateAsync(old);
            await Get<IRepository<TikTokShopLog>>(scope).InsertAsync(new TikTokShopLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });
            taskId = (await Get<IScheduleTaskService>(scope).GetAllTasksAsync()).Single(task => task.Type.Contains("ImportOrdersTask")).Id;
        }

        // Runs the import task through the admin RunNow endpoint, not through the manager steps
        // directly.
        await app.PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

        using (var scope = app.CreateScope())
        {
            var records = Get<IRepository<TikTokShopOrder>>(scope).Table.ToList();
            // Only the backdated record is marked cleaned, and its order's shipping address line
            // is replaced with PiiRemovedText.
            Assert.Equal(new[] { FirstOrder }, records.Where(record => record.PiiDeletedOnUtc != null).Select(record => record.TikTokOrderId));
            var order = await Get<IRepository<Order>>(scope).GetByIdAsync(records.Single(record => record.TikTokOrderId == FirstOrder).OrderId);
            Assert.Equal(TikTokShopDefaults.PiiRemovedText, (await Get<IRepository<Address>>(scope).GetByIdAsync(order.ShippingAddressId)).Address1);
            // The backdated log entry is deleted.
            Assert.DoesNotContain(Get<IRepository<TikTokShopLog>>(scope).Table.ToList(), log => log.Message == "old");
        }
    }

    [Fact]
    public async Task OrdersScreenFiltersRetriesAndRunsAndTheOrderPageShowsThePanel()
    {
        var (app, account) = await CreateAsync();
        await using var _ = app;
        await ImportAsync(app, account);
        int failedId, orderId;
        using (var scope = app.CreateScope())
        {
            var orders = Get<IRepository<TikTokShopOrder>>(scope);
            // A failed record inserted directly gives the status filter and the retry action
            // something to find.
            var failed = new TikTokShopOrder { AccountId = account.Id, TikTokOrderId = "FAILED-1", ImportStatus = TikTokShopOrderImportStatus.Failed, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
            await orders.InsertAsync(failed);
            failedId = failed.Id;
            orderId = orders.Table.Single(record => record.TikTokOrderId == FirstOrder).OrderId;
        }

        // Filtering by account and Failed shows the inserted record but not the imported first
        // order.
        var list = await app.GetStringAsync($"/Admin/TikTokShopOrder/List?AccountId={account.Id}&ImportStatusId={(int)TikTokShopOrderImportStatus.Failed}");
        Assert.Contains("FAILED-1", list);
        Assert.DoesNotContain(FirstOrder, list);
        Assert.Contains(CancelledByBuyer, await app.GetStringAsync("/Admin/TikTokShopOrder/List?CancellationRequested=true"));

        // Retrying reports the record for another import; ImportNow then answers with the licence
        // message.
        await app.PostAsync("/Admin/TikTokShopOrder/RetryImport", ("selectedIds", failedId.ToString()));
        Assert.Contains("1 orders will be imported again", await app.GetStringAsync("/Admin/TikTokShopOrder/List"));
        await app.PostAsync("/Admin/TikTokShopOrder/ImportNow", ("accountId", account.Id.ToString()));
        Assert.Contains("The licence could not be verified", await app.GetStringAsync("/Admin/TikTokShopOrder/List"));

        // The store order page carries the plugin's panel with the TikTok order id.
        var page = await app.GetStringAsync($"/Admin/Order/Edit/{orderId}");
        Assert.Contains("tiktokshop-order-panel", page);
        Assert.Contains(FirstOrder, page);
    }
}
