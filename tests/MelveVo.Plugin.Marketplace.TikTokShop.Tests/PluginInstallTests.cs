/*
 * Checks install and uninstall of the plug-in against a real SQLite store. TestStore builds the
 * host with the plug-in already installed, and the test asserts that the seven tables, six
 * settings, a locale resource and four schedule tasks exist, with the import-orders task on its
 * default interval. It then uninstalls through the plugin service and asserts that all of them are
 * gone and the descriptor no longer resolves.
 */
using LinqToDB.Data;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class PluginInstallTests
{
    private static readonly string[] _pluginTables =
        ["TikTokShopAccount", "TikTokShopCategoryMap", "TikTokShopListing", "TikTokShopImage", "TikTokShopOrder", "TikTokShopOrderItem", "TikTokShopLog"];

    /// <summary>
    /// Opens a fresh data connection on each call, so the list also reflects the schema after
    /// uninstall. Reading sqlite_master only works because the store runs on SQLite.
    /// </summary>
    private static IList<string> Tables(TestStore store)
    {
        using var connection = store.Get<INopDataProvider>().CreateDataConnection();
        return connection.Query<string>("select name from sqlite_master where type = 'table'").ToList();
    }

    [Fact]
    public async Task InstallCreatesTablesSettingsResourcesAndTasks_UninstallRemovesThem()
    {
        await using var store = await TestStore.CreateAsync();
        var settings = store.Get<IRepository<Setting>>();
        var resources = store.Get<IRepository<LocaleStringResource>>();
        var tasks = store.Get<IScheduleTaskService>();

        Assert.All(_pluginTables, table => Assert.Contains(table, Tables(store)));
        // Counts keys under the lowercased settings-class prefix, so adding a setting property to
        // the plug-in means raising this number.
        Assert.Equal(6, settings.Table.Count(s => s.Name.StartsWith("tiktokshopmarketplacesettings.")));
        Assert.Equal("The account has been added.", await store.Get<Nop.Services.Localization.ILocalizationService>()
            .GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Account.Added"));
        var installedTasks = await tasks.GetAllTasksAsync(true);
        Assert.Equal(4, installedTasks.Count);
        Assert.Equal(TikTokShopDefaults.ImportOrdersTask.Seconds,
            installedTasks.Single(task => task.Type.StartsWith("MelveVo.Plugin.Marketplace.TikTokShop.Services.ImportOrdersTask,")).Seconds);

        var pluginService = store.Get<IPluginService>();
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(TikTokShopDefaults.SystemName);
        await pluginService.UninstallPluginAsync(descriptor, store.Scope.ServiceProvider);

        Assert.DoesNotContain(Tables(store), table => _pluginTables.Contains(table));
        Assert.Empty(settings.Table.Where(s => s.Name.StartsWith("tiktokshopmarketplacesettings.")));
        // Expects no locale resources at all, which holds only while the store starts with none
        // besides the plug-in's.
        Assert.Empty(resources.Table.ToList());
        Assert.Empty(await tasks.GetAllTasksAsync(true));
        Assert.Null(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(TikTokShopDefaults.SystemName));
    }
}
