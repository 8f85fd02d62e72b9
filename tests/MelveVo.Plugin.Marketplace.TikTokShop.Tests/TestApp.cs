using System.Net;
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
        Api = new WebApplicationFactory<TikTokShopApi.AppInfo>().WithWebHostBuilder(builder => builder
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSetting("TikTokShop:CallbackUrl", "http://localhost/marketplace/tiktok/callback"));
        Host = new WebApplicationFactory<Nop.Web.AdminHomeController>().WithWebHostBuilder(builder => builder
            .UseContentRoot(_folder)
            .UseSetting("ConnectionStrings:Store", "Data Source=App_Data/store.db;Pooling=False")
            .UseSetting("TikTokShopApi:Url", "http://127.0.0.1:5081")
            .ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlers => handlers.PrimaryHandler = Api.Server.CreateHandler()))));
        Client = Host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public IServiceScope CreateScope() => Host.Services.CreateScope();

    public async Task<string> GetStringAsync(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form)
        => await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Host.DisposeAsync();
        await Api.DisposeAsync();
        try
        {
            Directory.Delete(_folder, true);
        }
        catch (IOException)
        {
        }
    }
}
