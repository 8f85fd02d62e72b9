/*
 * Scheduled task that asks the TikTok Shop manager to send shipment tracking, but only while the
 * plugin is installed.
 */
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Schedule task that pushes nopCommerce shipments to TikTok Shop.
/// </summary>
public class SendTrackingTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly TikTokShopManager _tikTokShopManager;

    public SendTrackingTask(ILogger logger,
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

        // Skips the run when no descriptor is found or it is not flagged as installed.
        if (plugin?.Installed != true)
            return;

        // Failures are written to the nopCommerce log, tagged with the system name and task name,
        // and are not rethrown to the scheduler.
        try
        {
            await _tikTokShopManager.SendTrackingAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName} - SendTrackingTask - {ex.Message}", ex);
        }
    }
}
