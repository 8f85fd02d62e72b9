// Stand-in for nopCommerce's plug-in services (Nop.Services.Plugins, Nop.Services.Cms): descriptors and the installed state.
using System.Text.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        public IPlugin Instance(IServiceProvider services)
        {
            var plugin = (IPlugin)Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance(services, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Only two modes exist in this stub; nopCommerce's LoadPluginsMode also has NotInstalledOnly.
    /// </summary>
    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin;
        IList<PluginDescriptor> GetPluginDescriptors();
        Task InstallPluginAsync(PluginDescriptor descriptor, IServiceProvider services);
        Task UninstallPluginAsync(PluginDescriptor descriptor, IServiceProvider services);
    }

    /// <summary>Knows the host's plug-ins; the installed ones are listed in a file of the app's data folder.</summary>
    public class PluginService : IPluginService
    {
        private readonly IList<PluginDescriptor> _descriptors;
        private readonly string _installedFile;

        private readonly MigrationManager _migrationManager;

        public PluginService(IList<PluginDescriptor> descriptors, INopFileProvider fileProvider, MigrationManager migrationManager)
        {
            _descriptors = descriptors;
            _migrationManager = migrationManager;
            _installedFile = fileProvider.MapPath("~/App_Data/plugins.json");
            var installed = File.Exists(_installedFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_installedFile)) : new List<string>();
            foreach (var descriptor in _descriptors)
                descriptor.Installed = installed.Contains(descriptor.SystemName);
        }

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin
        {
            // The customer, storeId and group arguments are ignored in this stub, so only the
            // name, the plug-in type and the installed state decide the match; nopCommerce's
            // plug-in service also filters descriptors by the customer's roles, by store and by
            // plug-in group.
            var descriptor = _descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(d.PluginType)
                && (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly)));
            return Task.FromResult(descriptor);
        }

        public IList<PluginDescriptor> GetPluginDescriptors() => _descriptors;

        /// <summary>Runs the plug-in's migrations, then its own install.</summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor, IServiceProvider services)
        {
            _migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
            await descriptor.Instance(services).InstallAsync();
            descriptor.Installed = true;
            SaveInstalled();
        }

        /// <summary>Runs the plug-in's own uninstall, then its migrations down.</summary>
        public async Task UninstallPluginAsync(PluginDescriptor descriptor, IServiceProvider services)
        {
            await descriptor.Instance(services).UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
            descriptor.Installed = false;
            SaveInstalled();
        }

        private void SaveInstalled()
        {
            File.WriteAllText(_installedFile, JsonSerializer.Serialize(_descriptors.Where(d => d.Installed).Select(d => d.SystemName)));
        }
    }
}

namespace Nop.Services.Cms
{
    /// <summary>A plug-in that renders view components in widget zones.</summary>
    public interface IWidgetPlugin : Nop.Services.Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}
