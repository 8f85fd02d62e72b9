/*
 * Checks the plugin's other admin screens, each test in a fresh TestApp. The configuration tests
 * cover saving, validation, cache clearing, and downloading and clearing the debug log. Other
 * tests check the order of the menu links, the images list and the log list filters. Where a
 * screen needs rows, they are written first through the plugin's services resolved from a test
 * scope. The pages are then fetched as HTML and searched for the expected text.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class AdminScreensTests
{
    private const string ConfigurationUrl = "/Admin/TikTokShop/Configuration";

    /// <summary>
    /// Builds the configuration form with fixed retention and batch sizes; only the attempt count
    /// and the debug flag vary between calls.
    /// </summary>
    private static (string, string)[] Settings(string maxAttempts, string showDebugInfo = "false") =>
        [("ShowDebugInfo", showDebugInfo), ("LogRetentionDays", "7"), ("PiiRetentionDays", "60"), ("MaxAttempts", maxAttempts), ("ListingsPerRun", "20"), ("PriceQuantityPerRun", "40")];

    [Fact]
    public async Task ConfigurationSavesValidSettingsAndShowsTheValidatorsMessage()
    {
        await using var app = new TestApp();
        Assert.Contains("The licence could not be verified", await app.GetStringAsync(ConfigurationUrl));

        // A valid save redirects back to the configuration page, which shows the saved message and
        // the stored PII retention value.
        var saved = await app.PostAsync(ConfigurationUrl, Settings("2"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var page = await app.GetStringAsync(saved.Headers.Location.OriginalString);
        Assert.Contains("The settings have been saved.", page);
        Assert.Contains("value=\"60\"", page);

        // MaxAttempts 0 is outside 1 to RetryDelays.Length, so the form comes back with status 200
        // and the validator's message instead of a redirect.
        var invalid = await app.PostAsync(ConfigurationUrl, Settings("0"));
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
        Assert.Contains($"The attempts must be between 1 and {TikTokShopDefaults.RetryDelays.Length}.", await invalid.Content.ReadAsStringAsync());

        using var scope = app.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<TikTokShopMarketplaceSettings>();
        // The stored settings still hold the first save's values, MaxAttempts 2 included, so the
        // invalid post wrote nothing.
        Assert.Equal((7, 60, 2, 20, 40), (settings.LogRetentionDays, settings.PiiRetentionDays, settings.MaxAttempts, settings.ListingsPerRun, settings.PriceQuantityPerRun));
    }

    [Fact]
    public async Task ConfigurationClearsTheCacheAndDownloadsAndClearsTheDebugLog()
    {
        await using var app = new TestApp();
        using var scope = app.CreateScope();
        var cache = scope.ServiceProvider.GetRequiredService<IStaticCacheManager>();
        // The key carries the plugin's cache prefix, and the test expects ClearCache to remove it.
        var key = new CacheKey(TikTokShopDefaults.CacheKeyPrefix + "test");
        await cache.SetAsync(key, "cached");
        Assert.Equal(HttpStatusCode.Redirect, (await app.PostAsync("/Admin/TikTokShop/ClearCache")).StatusCode);
        Assert.Null(await cache.GetAsync<string>(key));
        Assert.Contains("The cached TikTok Shop data has been cleared.", await app.GetStringAsync(ConfigurationUrl));

        //the log file's path is kept for the process: an earlier test's folder may be gone
        var path = scope.ServiceProvider.GetRequiredService<ZENDATRALogger>().GetLogFilePath();
        var folder = Path.GetDirectoryName(path);
        // Records whether this test had to create the log folder, so the cleanup at the end only
        // removes what the test made.
        var recreated = !Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        // Debug info is switched on before connecting, so the token exchange is written to the log
        // file that is downloaded next.
        await app.PostAsync(ConfigurationUrl, Settings("2", "true"));
        await app.ConnectAccountAsync();

        var download = await app.PostAsync("/Admin/TikTokShop/DownloadLogFile");
        Assert.Equal(Path.GetFileName(path), download.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("Token", await download.Content.ReadAsStringAsync());

        await app.PostAsync("/Admin/TikTokShop/ClearLogFile");
        Assert.Contains("The debug log file has been cleared.", await app.GetStringAsync(ConfigurationUrl));
        // Clearing deletes the file itself, and a download afterwards reports an empty log.
        Assert.False(File.Exists(path));
        await app.PostAsync("/Admin/TikTokShop/DownloadLogFile");
        Assert.Contains("The debug log file is empty.", await app.GetStringAsync(ConfigurationUrl));
        if (recreated)
            Directory.Delete(Path.GetDirectoryName(folder), true);
    }

    [Fact]
    public async Task AdminMenuLinksEveryScreen()
    {
        await using var app = new TestApp();

        // Collects the plugin's list-screen links from the admin menu in page order.
        var links = Regex.Matches(await app.GetStringAsync("/Admin"), "href=\"(/Admin/TikTokShop\\w+/List)\"").Select(match => match.Groups[1].Value).ToList();

        // The menu must hold exactly these six screens in this order.
        Assert.Equal(new[] { "Account", "Listing", "Order", "CategoryMap", "Image", "Log" }.Select(screen => $"/Admin/TikTokShop{screen}/List"), links);
        // Only the last two screens, Image and Log, are fetched here.
        foreach (var link in links.Skip(4))
            await app.GetStringAsync(link);
    }

    [Fact]
    public async Task ImagesScreenListsTheAccountsImages()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        using var scope = app.CreateScope();
        await scope.ServiceProvider.GetRequiredService<TikTokShopListingService>().SaveImageAsync(new TikTokShopImage
        {
            AccountId = account.Id, PictureId = 12, Uri = "tos-image-12", Url = "https://img.example/12.jpg", Width = 800, Height = 600, CreatedOnUtc = DateTime.UtcNow
        });

        var page = await app.GetStringAsync($"/Admin/TikTokShopImage/List?accountId={account.Id}");

        // The row must show the picture id and the image URI in adjacent cells.
        Assert.Contains("<td>12</td><td>tos-image-12</td>", page);
        Assert.Contains("800 × 600", page);
    }

    [Fact]
    public async Task LogScreenFiltersTheRows()
    {
        await using var app = new TestApp();
        using var scope = app.CreateScope();
        var logService = scope.ServiceProvider.GetRequiredService<TikTokShopLogService>();
        await logService.LogAsync(null, TikTokShopLogType.Listing, TikTokShopLogLevel.Error, "Upload failed", productId: 5);
        // The two rows differ in level, type and text, so each filter below must keep exactly one
        // of them.
        await logService.LogAsync(null, TikTokShopLogType.OrderImport, TikTokShopLogLevel.Information, "Order imported", orderId: 9);

        var page = await app.GetStringAsync("/Admin/TikTokShopLog/List?LogLevelId=4");
        Assert.Contains("Upload failed", page);
        Assert.DoesNotContain("Order imported", page);

        // SearchText matches the message text, which keeps the order row and drops the listing
        // row.
        page = await app.GetStringAsync("/Admin/TikTokShopLog/List?SearchText=imported");
        Assert.Contains("Order imported", page);
        Assert.DoesNotContain("Upload failed", page);
    }
}
