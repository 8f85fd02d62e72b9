using System.Net;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class AccountScreenTests
{
    private static readonly (string, string)[] _form =
    [
        ("Name", "Stand-in shop"), ("Active", "true"), ("StoreId", "1"), ("AppKey", "6a1standin0app"), ("AppSecret", "s3dejv3c3uc1laan0unwuqti9519pfnc"),
        ("ServiceId", "7310000000000000001"), ("CategoryVersion", "v1"), ("ListingModeId", "1"), ("ProductKeyId", "1"), ("UnknownProductBehaviourId", "1"),
        ("VirtualCustomerEmail", "tiktok@yourstore.com"), ("CancellationReason", "OUT_OF_STOCK")
    ];

    /// <summary>
    /// Drops every default field whose name an argument repeats, then appends the arguments, so an
    /// argument replaces its default and a new name such as a button is simply added. Example:
    /// Form(("StoreId", "0"), ("save", "")) yields the eleven other defaults, then StoreId 0 and
    /// save.
    /// </summary>
    private static (string, string)[] Form(params (string, string)[] fields)
        => _form.Where(field => fields.All(other => other.Item1 != field.Item1)).Concat(fields).ToArray();

    /// <summary>
    /// Resolves the account service in its own scope and reads the account as stored; the delete
    /// check below expects null here.
    /// </summary>
    private static async Task<TikTokShopAccount> GetAccountAsync(TestApp app, int id)
    {
        using var scope = app.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TikTokShopAccountService>().GetAccountByIdAsync(id);
    }

    [Fact]
    public async Task CreateListEditTestAndDeleteAnAccount()
    {
        await using var app = new TestApp();

        // A StoreId of 0 must be refused with a validation message, not saved.
        Assert.Contains("Store is required.", await (await app.PostAsync("/Admin/TikTokShopAccount/Create", Form(("StoreId", "0"), ("save", "")))).Content.ReadAsStringAsync());

        // In a fresh app the first account gets Id 1, and save-continue redirects to its edit
        // page, which then carries the added message.
        var created = await app.PostAsync("/Admin/TikTokShopAccount/Create", Form(("save-continue", "")));
        Assert.Equal("/Admin/TikTokShopAccount/Edit/1", created.Headers.Location.OriginalString);
        Assert.Contains("The account has been added.", await app.GetStringAsync("/Admin/TikTokShopAccount/Edit/1"));

        // The account that ConnectAccountAsync connects is handled below as Id 2, next after the
        // one created above, and the list grid must report it connected to the seeded shop.
        await app.ConnectAccountAsync();
        var grid = await (await app.PostAsync("/Admin/TikTokShopAccount/AccountList", ("draw", "1"), ("start", "0"), ("length", "15"))).Content.ReadAsStringAsync();
        Assert.Contains("\"connectionState\":\"Connected to Maple", grid);

        // The edit sends an empty AppSecret with HasAppSecret true and presses save-test. The
        // redirect, the connected message and the new name checked below expect the change to be
        // saved and the connection test to pass without the secret being typed again.
        var tested = await app.PostAsync("/Admin/TikTokShopAccount/Edit/2", Form(("Id", "2"), ("AppSecret", ""), ("HasAppSecret", "true"), ("Name", "Renamed"), ("save-test", "")));
        Assert.Equal(HttpStatusCode.Redirect, tested.StatusCode);
        var page = await app.GetStringAsync("/Admin/TikTokShopAccount/Edit/2");
        Assert.Contains("The account has been updated.", page);
        // The shop name is HTML-encoded in the page, hence the &amp;.
        Assert.Contains("Connected to the TikTok Shop shop Maple &amp; Pine Home (US)", page);
        Assert.Equal("Renamed", (await GetAccountAsync(app, 2)).Name);

        // Deleting redirects to the list, which shows the message, and the account can no longer
        // be read back.
        Assert.Equal("/Admin/TikTokShopAccount/List", (await app.PostAsync("/Admin/TikTokShopAccount/Delete/2")).Headers.Location.OriginalString);
        Assert.Contains("The account has been deleted.", await app.GetStringAsync("/Admin/TikTokShopAccount/List"));
        Assert.Null(await GetAccountAsync(app, 2));
    }

    [Fact]
    public async Task ConnectAndComeBackThroughTheCallback()
    {
        await using var app = new TestApp();
        await app.PostAsync("/Admin/TikTokShopAccount/Create", Form(("save", "")));

        var authorize = (await app.PostAsync("/Admin/TikTokShopAccount/Connect", Form(("Id", "1")))).Headers.Location;
        Assert.Equal("http://127.0.0.1:5081/open/authorize", authorize.GetLeftPart(UriPartial.Path));
        var seller = app.Api.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = (await seller.GetAsync(authorize.PathAndQuery)).Headers.Location;

        var back = await app.Client.GetAsync(callback.PathAndQuery);
        Assert.Equal("/Admin/TikTokShopAccount/Edit/1", back.Headers.Location.OriginalString);
        Assert.Contains("Connected to the TikTok Shop shop", await app.GetStringAsync("/Admin/TikTokShopAccount/Edit/1"));
        var account = await GetAccountAsync(app, 1);
        Assert.Equal(("7495000000000000101", "ROW_standin_shop_cipher_0101"), (account.ShopId, account.ShopCipher));
        Assert.NotNull(account.RefreshToken);
        Assert.Null(account.OAuthState);
    }

    [Fact]
    public async Task TheCallbackAnswersADeclineAnUnknownStateAndAFailedExchange()
    {
        await using var app = new TestApp();
        await app.PostAsync("/Admin/TikTokShopAccount/Create", Form(("save", "")));
        // Reuses the account's pending OAuth state if it still has one, otherwise posts Connect
        // and takes the state from the authorize redirect. Each callback below thus carries a
        // state the plugin issued, whether or not the previous callback cleared it.
        async Task<string> StartAsync() => (await GetAccountAsync(app, 1)).OAuthState ??
            System.Web.HttpUtility.ParseQueryString((await app.PostAsync("/Admin/TikTokShopAccount/Connect", Form(("Id", "1")))).Headers.Location.Query)["state"];

        // A state that no account holds sends the admin to the account list with an
        // unmatched-callback message.
        var unknown = await app.Client.GetAsync("/marketplace/tiktok/callback?code=abc&state=9.nope");
        Assert.Equal("/Admin/TikTokShopAccount/List", unknown.Headers.Location.OriginalString);
        Assert.Contains("could not be matched to an account", await app.GetStringAsync("/Admin/TikTokShopAccount/List"));

        // error=access_denied is shown as a decline on the account's edit page.
        await app.Client.GetAsync($"/marketplace/tiktok/callback?state={await StartAsync()}&error=access_denied");
        Assert.Contains("The seller declined the authorization", await app.GetStringAsync("/Admin/TikTokShopAccount/Edit/1"));

        await app.Client.GetAsync($"/marketplace/tiktok/callback?code=wrong&state={await StartAsync()}");
        Assert.Contains("The authorization failed: Could not obtain the token", await app.GetStringAsync("/Admin/TikTokShopAccount/Edit/1"));
        Assert.Null((await GetAccountAsync(app, 1)).RefreshToken);
    }

    [Fact]
    public async Task JsonActionsExchangeLoadSearchAndDisconnect()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        // Posts a form to one JSON action of the connected account and returns the raw response
        // body.
        async Task<string> Post(string action, params (string, string)[] form)
            => await (await app.PostAsync($"/Admin/TikTokShopAccount/{action}/{account.Id}", form)).Content.ReadAsStringAsync();

        Assert.Contains("2 warehouses loaded.", await Post("LoadWarehouses"));
        Assert.Contains("Maple \\u0026 Pine (7000000000000000001)", await Post("SearchBrands", ("name", "maple")));
        Assert.Contains("No brand found.", await Post("SearchBrands", ("name", "zzz")));
        using (var scope = app.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<TikTokShopOrder>>().InsertAsync(new TikTokShopOrder
            {
                AccountId = account.Id, TikTokOrderId = "1", DeliveryOptionId = "7100000000000000001", ShippingType = "SELLER", CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
            });
        Assert.Contains("Shipping providers: UPS, USPS", await Post("LoadShippingProviders"));

        // Disconnect removes the refresh token; the exchange below then reconnects the same
        // account.
        Assert.Contains("Disconnected from TikTok Shop.", await Post("Disconnect"));
        Assert.Null((await GetAccountAsync(app, account.Id)).RefreshToken);

        // A code of only whitespace is refused with a prompt to enter it.
        Assert.Contains("Enter the authorization code.", await Post("ExchangeCode", ("code", " ")));
        var seller = app.Api.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = (await seller.GetAsync("/open/authorize?service_id=7310000000000000001&state=x")).Headers.Location;
        Assert.Contains("\"success\":true", await Post("ExchangeCode", ("code", System.Web.HttpUtility.ParseQueryString(callback.Query)["code"])));
        Assert.NotNull((await GetAccountAsync(app, account.Id)).RefreshToken);
    }
}
