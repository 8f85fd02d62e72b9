/*
 * Loads the admin home page in a fresh TestApp and checks that the plugin's licence warning,
 * order-import task and configuration link appear.
 */
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class AdminHomeTests
{
    [Fact]
    public async Task AdminShowsTheLicenceWarningAndTheTasks()
    {
        await using var app = new TestApp();

        var page = await app.GetStringAsync("/Admin");

        Assert.Contains("MelveVo.Marketplace.TikTokShop The licence could not be verified", page);
        Assert.Contains("Import TikTok Shop orders", page);
        Assert.Contains("/Admin/TikTokShop/Configuration", page);
    }
}
