// Stand-in for nopCommerce's service registration: the engine's own services (data, cache, events, settings, localization, tasks, plug-ins).
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace Nop.Services
{
    public static class NopCoreServiceCollectionExtensions
    {
        /// <summary>Reads a plug-in's plugin.json beside its assembly.</summary>
        public static PluginDescriptor LoadPluginDescriptor(Assembly assembly)
        {
            var file = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "plugin.json");
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file))!;
            descriptor.PluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            return descriptor;
        }

        /// <summary>Registers the engine's services over an SQLite database and an app folder; the plug-in's consumers are found in its assembly.</summary>
        public static IServiceCollection AddNopCore(this IServiceCollection services, string connectionString, string rootPath, params Assembly[] pluginAssemblies)
        {
            var fileProvider = new NopFileProvider(rootPath);
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddSingleton<INopFileProvider>(fileProvider);
            services.AddSingleton<INopDataProvider>(new SqLiteNopDataProvider(connectionString));
            services.AddSingleton(new MigrationManager(connectionString));
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddNopDomainServices();
            services.AddSingleton<IPluginService>(sp => new PluginService(
                pluginAssemblies.Select(LoadPluginDescriptor).ToList(), fileProvider, sp.GetRequiredService<MigrationManager>()));

            // Only the given plug-in assemblies are scanned for event consumers in this stub;
            // nopCommerce registers every IConsumer<> implementation it finds in its loaded
            // assemblies, also as scoped services.
            foreach (var type in pluginAssemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => !type.IsAbstract && type.IsClass))
            {
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }

            return services;
        }
    }
}
