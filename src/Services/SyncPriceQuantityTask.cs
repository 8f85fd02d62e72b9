/*
 * Scheduled task that triggers the TikTok Shop manager's price and quantity sync whenever the
 * plugin is installed.
 */
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Schedule task that syncs product price and inventory to TikTok Shop.
/// </summary>
public class SyncPriceQuantityTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly TikTokShopManager _tikTokShopManager;

    public SyncPriceQuantityTask(ILogger logger,
        IPluginService pluginService,
        TikTokShopManager tikTokShopManager)
    {
        _logger = logger;
        _pluginService = pluginService;
        _tikTokShopManager = tikTokShopManager;
    }

    public async Task ExecuteAsync()
    {
        var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(TikTokShopDefaults.SystemName,
            LoadPluginsMode.InstalledOnly);

        // The null-conditional check returns early both for a missing descriptor and for one that
        // is not installed.
        if (plugin?.Installed != true)
            return;

        // Any exception is caught and logged with the task name, so a failed sync ends this run
        // without surfacing an error to the scheduler.
        try
        {
            await _tikTokShopManager.SyncPriceQuantityAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName} - SyncPriceQuantityTask - {ex.Message}", ex);
        }
    }
}
