// Stand-in for nopCommerce's plug-in services (Nop.Services.Plugins, Nop.Services.Cms): descriptors and the installed state.
using System.Text.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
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

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin;
        IList<PluginDescriptor> GetPluginDescriptors();
        void SetInstalled(string systemName, bool installed);
    }

    /// <summary>Knows the host's plug-ins; the installed ones are listed in a file of the app's data folder.</summary>
    public class PluginService : IPluginService
    {
        private readonly IList<PluginDescriptor> _descriptors;
        private readonly string _installedFile;

        public PluginService(IList<PluginDescriptor> descriptors, INopFileProvider fileProvider)
        {
            _descriptors = descriptors;
            _installedFile = fileProvider.MapPath("~/App_Data/plugins.json");
            var installed = File.Exists(_installedFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_installedFile)) : new List<string>();
            foreach (var descriptor in _descriptors)
                descriptor.Installed = installed.Contains(descriptor.SystemName);
        }

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin
        {
            var descriptor = _descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(d.PluginType)
                && (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly)));
            return Task.FromResult(descriptor);
        }

        public IList<PluginDescriptor> GetPluginDescriptors() => _descriptors;

        public void SetInstalled(string systemName, bool installed)
        {
            foreach (var descriptor in _descriptors.Where(d => d.SystemName == systemName))
                descriptor.Installed = installed;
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
