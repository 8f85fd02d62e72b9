/*
 * Runs two in-process web apps for end-to-end tests: the TikTok Shop API app, and the host store
 * on its own SQLite file in a temp folder. Every HttpClient the host builds through the HTTP
 * client factory gets the API app's in-memory handler as its primary handler, so calls to the
 * configured API URL stay inside the process. ConnectAccountAsync walks the authorize flow through
 * both apps. The assembly attribute turns off parallel tests, because TestStore writes the service
 * provider into the static engine context.
 */
using System.Net;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

/// <summary>
/// The host program with the plug-in, on an SQLite database of its own, talking to the stand-in TikTok Shop server in process
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>
    /// A unique folder per instance keeps each test's content root and database file apart;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "tts-app-" + Guid.NewGuid().ToString("N"));

    public WebApplicationFactory<TikTokShopApi.AppInfo> Api { get; }
    public WebApplicationFactory<Nop.Web.AdminHomeController> Host { get; }

    /// <summary>
    /// Gets the browser: cookies kept, redirects not followed
    /// </summary>
    public HttpClient Client { get; }

    public TestApp()
    {
        Directory.CreateDirectory(_folder);
        // The API app is given the host's callback address, so the redirect it answers from the
        // authorize URL points there with a code in its query.
        Api = new WebApplicationFactory<TikTokShopApi.AppInfo>().WithWebHostBuilder(builder => builder
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSetting("TikTokShop:CallbackUrl", "http://localhost/marketplace/tiktok/callback"));
        // With the temp folder as content root, the relative App_Data/store.db path resolves
        // inside it. ConfigureAll applies to every named client, so each one routes to the API app
        // in memory whatever URL it targets.
        Host = new WebApplicationFactory<Nop.Web.AdminHomeController>().WithWebHostBuilder(builder => builder
            .UseContentRoot(_folder)
            .UseSetting("ConnectionStrings:Store", "Data Source=App_Data/store.db")
            .UseSetting("TikTokShopApi:Url", "http://127.0.0.1:5081")
            .ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlers => handlers.PrimaryHandler = Api.Server.CreateHandler()))));
        Client = Host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Scopes come from the host's own root provider, so rows written through them are in the same
    /// database that requests from Client read.
    /// </summary>
    public IServiceScope CreateScope() => Host.Services.CreateScope();

    /// <summary>
    /// Creates an account with the stand-in's app credentials and authorizes it the way the seller does
    /// </summary>
    public async Task<TikTokShopAccount> ConnectAccountAsync(Action<TikTokShopAccount> configure = null)
    {
        using var scope = CreateScope();
        var accountService = scope.ServiceProvider.GetRequiredService<TikTokShopAccountService>();
        var manager = scope.ServiceProvider.GetRequiredService<TikTokShopManager>();
        var account = new TikTokShopAccount
        {
            Name = "Stand-in shop", Active = true, StoreId = 1, AppKey = "6a1standin0app", AppSecret = "s3dejv3c3uc1laan0unwuqti9519pfnc",
            ServiceId = "7310000000000000001", ListingMode = ListingMode.Manual, ProductKey = ProductKey.Sku,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        configure?.Invoke(account);
        await accountService.InsertAccountAsync(account);

        // Only PathAndQuery is sent because the API app's client already has the app's base
        // address.
        var authorizeUrl = new Uri(await manager.StartAuthorizationAsync(account));
        var seller = Api.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = (await seller.GetAsync(authorizeUrl.PathAndQuery)).Headers.Location;
        var result = await manager.CompleteAuthorizationAsync(account, QueryHelpers.ParseQuery(callback.Query)["code"]);
        Assert.Null(result.Error);

        return await accountService.GetAccountByIdAsync(account.Id);
    }

    /// <summary>
    /// Asserts a 200 before reading, so a redirect or error page fails the test here rather than in
    /// a later string check.
    /// </summary>
    public async Task<string> GetStringAsync(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The tuples become an urlencoded form in the given order; repeated names are kept.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form)
        => await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));

    /// <summary>
    /// The client and both apps are disposed before the SQLite pools are cleared, because pooled
    /// connections keep the database file open and would block deleting the folder. An IOException
    /// on delete is ignored so a leftover file never fails a test.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Host.DisposeAsync();
        await Api.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(_folder, true);
        }
        catch (IOException)
        {
        }
    }
}
