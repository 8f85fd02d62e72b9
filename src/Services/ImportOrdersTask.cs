/*
 * Scheduled task that, while the TikTok Shop plugin is installed, runs three manager steps in
 * order: order import, personal data deletion, then removal of old log records.
 */
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Schedule task that pulls new TikTok Shop orders.
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly TikTokShopManager _tikTokShopManager;

    public ImportOrdersTask(ILogger logger,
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

        // A null descriptor, or one not flagged as installed, ends the run quietly.
        if (plugin?.Installed != true)
            return;

        // Each step has its own try block. A failed import is logged under its own step name, and
        // the two deletions still run after it.
        try
        {
            await _tikTokShopManager.ImportOrdersAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName} - ImportOrdersTask - {ex.Message}", ex);
        }

        try
        {
            await _tikTokShopManager.DeletePersonalDataAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName} - DeletePersonalDataTask - {ex.Message}", ex);
        }

        try
        {
            await _tikTokShopManager.DeleteOldLogRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName} - DeleteOldLogRecordsTask - {ex.Message}", ex);
        }
    }
}
