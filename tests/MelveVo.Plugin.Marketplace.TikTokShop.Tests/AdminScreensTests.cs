using System.Net;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class AdminScreensTests
{
    private const string ConfigurationUrl = "/Admin/TikTokShop/Configuration";

    private static (string, string)[] Settings(string maxAttempts, string showDebugInfo = "false") =>
        [("ShowDebugInfo", showDebugInfo), ("LogRetentionDays", "7"), ("PiiRetentionDays", "60"), ("MaxAttempts", maxAttempts), ("ListingsPerRun", "20"), ("PriceQuantityPerRun", "40")];

    [Fact]
    public async Task ConfigurationSavesValidSettingsAndShowsTheValidatorsMessage()
    {
        await using var app = new TestApp();
        Assert.Contains("The licence could not be verified", await app.GetStringAsync(ConfigurationUrl));

        var saved = await app.PostAsync(ConfigurationUrl, Settings("2"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var page = await app.GetStringAsync(saved.Headers.Location.OriginalString);
        Assert.Contains("The settings have been saved.", page);
        Assert.Contains("value=\"60\"", page);

        var invalid = await app.PostAsync(ConfigurationUrl, Settings("0"));
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
        Assert.Contains($"The attempts must be between 1 and {TikTokShopDefaults.RetryDelays.Length}.", await invalid.Content.ReadAsStringAsync());

        using var scope = app.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<TikTokShopMarketplaceSettings>();
        Assert.Equal((7, 60, 2, 20, 40), (settings.LogRetentionDays, settings.PiiRetentionDays, settings.MaxAttempts, settings.ListingsPerRun, settings.PriceQuantityPerRun));
    }

    [Fact]
    public async Task ConfigurationClearsTheCacheAndDownloadsAndClearsTheDebugLog()
    {
        await using var app = new TestApp();
        using var scope = app.CreateScope();
        var cache = scope.ServiceProvider.GetRequiredService<IStaticCacheManager>();
        var key = new CacheKey(TikTokShopDefaults.CacheKeyPrefix + "test");
        await cache.SetAsync(key, "cached");
        Assert.Equal(HttpStatusCode.Redirect, (await app.PostAsync("/Admin/TikTokShop/ClearCache")).StatusCode);
        Assert.Null(await cache.GetAsync<string>(key));
        Assert.Contains("The cached TikTok Shop data has been cleared.", await app.GetStringAsync(ConfigurationUrl));

        //the log file's path is kept for the process: an earlier test's folder may be gone
        var path = scope.ServiceProvider.GetRequiredService<ZENDATRALogger>().GetLogFilePath();
        var folder = Path.GetDirectoryName(path);
        var recreated = !Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        await app.PostAsync(ConfigurationUrl, Settings("2", "true"));
        await app.ConnectAccountAsync();

        var download = await app.PostAsync("/Admin/TikTokShop/DownloadLogFile");
        Assert.Equal(Path.GetFileName(path), download.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("Token", await download.Content.ReadAsStringAsync());

        await app.PostAsync("/Admin/TikTokShop/ClearLogFile");
        Assert.Contains("The debug log file has been cleared.", await app.GetStringAsync(ConfigurationUrl));
        Assert.False(File.Exists(path));
        await app.PostAsync("/Admin/TikTokShop/DownloadLogFile");
        Assert.Contains("The debug log file is empty.", await app.GetStringAsync(ConfigurationUrl));
        if (recreated)
            Directory.Delete(Path.GetDirectoryName(folder), true);
    }
}
