/*
 * Drives the admin listing screens of the TikTok Shop plugin over HTTP through TestApp. Form posts
 * to the TikTokShopListing controller return JSON, whose data or message the helpers pull out, and
 * the product edit page is read as HTML. PrepareAsync reuses ListingJobTests to connect an account
 * and seed a simple mug and a two-color cup, and each fact queues what it needs before checking
 * the filters, the product picker, the manual actions and the product panel. In this host the
 * actions that would call TikTok answer with the licence message, so their counts stay at zero.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class ListingScreenTests
{
    /// <summary>
    /// Text appended to the result of a manual action when the licence check fails, as it does
    /// throughout these facts.
    /// </summary>
    private const string Licence = "The licence could not be verified: the licence server cannot be reached.";

    /// <summary>
    /// Posts the fields in the order given, so a key may repeat as SelectedProductIds does, and
    /// parses the JSON body.
    /// </summary>
    private static async Task<JsonElement> PostJsonAsync(TestApp app, string action, params (string, string)[] form)
        => JsonDocument.Parse(await (await app.PostAsync($"/Admin/TikTokShopListing/{action}", form)).Content.ReadAsStringAsync()).RootElement;

    private static async Task<string> MessageAsync(TestApp app, string action, params (string, string)[] form)
        => (await PostJsonAsync(app, action, form)).GetProperty("message").GetString();

    /// <summary>
    /// The seeding runs in a scope that is disposed before the caller's first request.
    /// </summary>
    private static async Task<(TikTokShopAccount Account, Product Mug, Product Cup)> PrepareAsync(TestApp app)
    {
        var account = await ListingJobTests.ConnectAsync(app);
        using var scope = app.CreateScope();
        return (account, await ListingJobTests.AddProductAsync(scope.ServiceProvider, account.Id, "MUG-1"),
            await ListingJobTests.AddProductAsync(scope.ServiceProvider, account.Id, "CUP-1", colors: ["Black", "White"]));
    }

    [Fact]
    public async Task ListsAndFiltersListingsByAccountStatusCategoryAndText()
    {
        await using var app = new TestApp();
        var (account, mug, cup) = await PrepareAsync(app);
        int mugCategoryId;
        using (var scope = app.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<TikTokShopManager>().EnqueueProductsAsync(account.Id, [mug.Id, cup.Id]);
            mugCategoryId = scope.ServiceProvider.GetRequiredService<IRepository<ProductCategory>>().Table.First(item => item.ProductId == mug.Id).CategoryId;
        }
        // Each filter is sent with the account id and a page length of 15 appended after it.
        async Task<string[]> Skus(params (string, string)[] filter)
            => (await PostJsonAsync(app, "ListingList", filter.Append(("AccountId", account.Id.ToString())).Append(("length", "15")).ToArray()))
                .GetProperty("data").EnumerateArray().Select(row => row.GetProperty("sku").GetString()).ToArray();

        var page = await app.GetStringAsync("/Admin/TikTokShopListing/List");
        Assert.Contains("TikTok Shop listings", page);
        Assert.Contains($"<option selected=\"selected\" value=\"{account.Id}\">Stand-in shop - Maple &amp; Pine Home / US</option>", page);
        // Queueing the cup adds its parent row plus one row per combination, listed after the mug
        // in this order.
        Assert.Equal(new[] { "MUG-1", "CUP-1", "CUP-1-BLACK", "CUP-1-WHITE" }, await Skus());
        // The search text matches the combination SKU regardless of case.
        Assert.Equal(new[] { "CUP-1-BLACK" }, await Skus(("SearchText", "black")));
        Assert.Equal(new[] { "MUG-1" }, await Skus(("SearchText", "camping mug MUG"), ("StatusId", "1")));
        Assert.Equal(new[] { "MUG-1" }, await Skus(("CategoryId", mugCategoryId.ToString())));
        Assert.Empty(await Skus(("StatusId", ((int)TikTokShopListingStatus.Active).ToString())));
        // Here AccountId 99 is posted before the appended real id, and the result is empty, so the
        // first of the duplicate values is the one the filter uses.
        Assert.Empty(await Skus(("AccountId", "99")));
    }

    [Fact]
    public async Task AddsProductsToTheQueueFromThePicker()
    {
        await using var app = new TestApp();
        var (account, mug, cup) = await PrepareAsync(app);
        using (var scope = app.CreateScope())
            await ListingJobTests.AddProductAsync(scope.ServiceProvider, account.Id, "BARE-1", picture: false);
        var id = account.Id.ToString();

        var found = (await PostJsonAsync(app, "ProductList", ("AccountId", id), ("SearchProductName", "camping"), ("length", "15"))).GetProperty("data");
        // All three seeded products match "camping" by name, and none has a listing row yet.
        Assert.Equal(3, found.GetArrayLength());
        Assert.All(found.EnumerateArray(), product => Assert.False(product.GetProperty("isListed").GetBoolean()));

        // For the message to start with 2 added and end with a picture skip, found[0] must be the
        // picture-less BARE-1, while the mug and the cup are the ones queued.
        var message = await MessageAsync(app, "AddProducts", ("AccountId", id), ("SelectedProductIds", mug.Id.ToString()), ("SelectedProductIds", cup.Id.ToString()),
            ("SelectedProductIds", found[0].GetProperty("id").ToString()));
        Assert.StartsWith("2 product(s) added to the queue.", message);
        Assert.EndsWith("skipped: Product has no picture", message);
        found = (await PostJsonAsync(app, "ProductList", ("AccountId", id), ("SearchProductName", "MUG-1"), ("length", "15"))).GetProperty("data");
        // Once queued, the picker flags the product as listed.
        Assert.True(found[0].GetProperty("isListed").GetBoolean());
    }

    [Fact]
    public async Task NowActionsAnswerTheLicenceMessage()
    {
        await using var app = new TestApp();
        var (account, mug, _) = await PrepareAsync(app);
        int listingId;
        using (var scope = app.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<TikTokShopManager>().EnqueueProductsAsync(account.Id, [mug.Id]);
            listingId = (await scope.ServiceProvider.GetRequiredService<TikTokShopListingService>().GetListingsByProductAsync(mug.Id, account.Id))[0].Id;
        }

        // Each action on selected rows, and UploadNow after it, reports zero counts followed by
        // the licence text on a new line. LinkExisting reports its own three counters instead.
        foreach (var action in new[] { "UploadSelected", "RefreshSelected", "SyncSelected", "DeactivateSelected" })
            Assert.Equal($"Processed: 0, succeeded: 0, failed: 0, skipped: 0.{Environment.NewLine}{Licence}", await MessageAsync(app, action, ("selectedIds", listingId.ToString())));
        Assert.Equal($"Processed: 0, succeeded: 0, failed: 0, skipped: 0.{Environment.NewLine}{Licence}", await MessageAsync(app, "UploadNow", ("accountId", account.Id.ToString())));
        Assert.Equal($"TikTok products linked: 0, already linked: 0, without a matching SKU: 0.{Environment.NewLine}{Licence}",
            await MessageAsync(app, "LinkExisting", ("accountId", account.Id.ToString())));
    }

    [Fact]
    public async Task ProductPanelShowsListingsAndSetsTheCategoryAndUploads()
    {
        await using var app = new TestApp();
        var (account, mug, _) = await PrepareAsync(app);
        Product bare;
        using (var scope = app.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<TikTokShopManager>().EnqueueProductsAsync(account.Id, [mug.Id]);
            bare = await ListingJobTests.AddProductAsync(scope.ServiceProvider, account.Id, "BARE-2", category: false);
        }
        (string, string)[] Form(Product product, params (string, string)[] fields) => fields.Append(("accountId", account.Id.ToString())).Append(("productId", product.Id.ToString())).ToArray();

        var page = await app.GetStringAsync($"/Admin/Product/Edit/{mug.Id}");
        Assert.Contains("Stand-in shop Maple &amp; Pine Home (US)", page);
        Assert.Contains("TikTok category: 600102 Drinkware", page);
        Assert.Contains("<td>MUG-1</td><td>Pending</td>", page);
        // BARE-2 was seeded without a category, so its panel explains why it cannot be listed.
        Assert.Contains("Cannot be listed: No TikTok category mapping resolves", await app.GetStringAsync($"/Admin/Product/Edit/{bare.Id}"));

        // Setting a category redirects back to the product edit page and overrides the mapping on
        // the mug's one row.
        var back = await app.PostAsync("/Admin/TikTokShopListing/SetCategory", Form(mug, ("categoryId", "600200")));
        Assert.Equal((HttpStatusCode.Redirect, $"/Admin/Product/Edit/{mug.Id}"), (back.StatusCode, back.Headers.Location.OriginalString));
        page = await app.GetStringAsync($"/Admin/Product/Edit/{mug.Id}");
        Assert.Contains("The TikTok category of 1 listing row(s) was saved.", page);
        Assert.Contains("TikTok category: 600200 (set for this product)", page);
        // An empty category id clears the override, and the panel falls back to the mapped
        // Drinkware category.
        await app.PostAsync("/Admin/TikTokShopListing/SetCategory", Form(mug, ("categoryId", "")));
        Assert.Contains("TikTok category: 600102 Drinkware", await app.GetStringAsync($"/Admin/Product/Edit/{mug.Id}"));

        await app.PostAsync("/Admin/TikTokShopListing/UploadProduct", Form(mug));
        // The upload ends with the licence message on the product page, where it is HTML-encoded.
        Assert.Contains(WebUtility.HtmlEncode(Licence), await app.GetStringAsync($"/Admin/Product/Edit/{mug.Id}"));
    }
}
