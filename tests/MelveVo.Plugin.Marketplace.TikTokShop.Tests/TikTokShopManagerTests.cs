/*
 * Checks TikTokShopManager in two ways. First, each of the four scheduled jobs returns exactly the
 * licence message from TestDataPlugin as its error list. Second, the private
 * FindProductBySkuAsync, reached by reflection through TestStore.InvokeAsync, maps a marketplace
 * SKU to a product or attribute combination according to the account's SkuPrefix and ProductKey.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Nop.Core.Domain.Catalog;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopManagerTests
{
    [Fact]
    public async Task EveryScheduledJobAnswersTheLicenceMessage()
    {
        await using var store = await TestStore.CreateAsync();
        var manager = store.Get<TikTokShopManager>();
        var message = await store.Get<TestDataPlugin>().GetMessageAboutLicenceAsync();

        foreach (var run in new Func<Task<TikTokShopRunResult>>[]
        {
            () => manager.UploadListingsAsync(), () => manager.ImportOrdersAsync(),
            () => manager.SendTrackingAsync(), () => manager.SyncPriceQuantityAsync()
        })
        {
            // Comparing with a one-element array requires exactly one error, and that error must
            // equal the licence message.
            Assert.Equal(new[] { message }, (await run()).Errors);
        }
    }

    [Fact]
    public async Task FindsProductsBySkuWithPrefixProductKeyAndCombinationFallback()
    {
        await using var store = await TestStore.CreateAsync();
        var manager = store.Get<TikTokShopManager>();
        var shirt = await store.InsertAsync(new Product { Name = "Shirt", Sku = "SH-1", Gtin = "4006381333931", ProductType = ProductType.SimpleProduct, Published = true });
        var mug = await store.InsertAsync(new Product { Name = "Mug", Sku = "77", ProductType = ProductType.SimpleProduct, Published = true });
        var red = await store.InsertAsync(new ProductAttributeCombination { ProductId = shirt.Id, Sku = "SH-1-RED", Gtin = "4006381333948" });
        // This combination has no SKU or GTIN of its own.
        var blue = await store.InsertAsync(new ProductAttributeCombination { ProductId = mug.Id });
        // The account is never stored. Only SkuPrefix and ProductKey are read by the lookup.
        var account = new TikTokShopAccount { SkuPrefix = "NS-", ProductKey = ProductKey.Sku };

        async Task<(Product Product, ProductAttributeCombination Combination)> Find(string sku)
            => await TestStore.InvokeAsync<(Product, ProductAttributeCombination)>(manager, "FindProductBySkuAsync", account, sku);

        Assert.Equal(shirt.Id, (await Find("NS-SH-1")).Product.Id);
        // "ns-SH-1-RED" matches despite the lower-case prefix, and "SH-1-RED" matches with no
        // prefix at all. Both resolve to the shirt's red combination.
        Assert.Equal((shirt.Id, red.Id), ((await Find("ns-SH-1-RED")).Product.Id, (await Find("SH-1-RED")).Combination.Id));
        // Once the prefix is stripped nothing is left, so no product is found.
        Assert.Null((await Find("NS-")).Product);

        //the SKU built for a combination without a key of its own: "{parent key}-{combination id}"
        Assert.Equal((mug.Id, blue.Id), ((await Find($"NS-77-{blue.Id}")).Product.Id, (await Find($"77-{blue.Id}")).Combination.Id));
        // red belongs to the shirt, not the mug, so "77-{red.Id}" pairs a combination with the
        // wrong parent and matches nothing.
        Assert.Null((await Find($"77-{red.Id}")).Product);

        // In GTIN mode the product and combination GTINs are matched, and a SKU such as "SH-1" no
        // longer finds anything.
        account.ProductKey = ProductKey.Gtin;
        Assert.Equal(shirt.Id, (await Find("4006381333931")).Product.Id);
        Assert.Equal(red.Id, (await Find("4006381333948")).Combination.Id);
        Assert.Null((await Find("SH-1")).Product);
    }
}
