// Stand-in host for nopCommerce: the start-up steps the store does for the plug-in.
using System.Reflection;
using System.Text.Json;
using FluentMigrator;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web
{
    public static class StoreHost
    {
        /// <summary>The plug-ins beside the host: each plugin.json names its assembly.</summary>
        public static Assembly[] FindPluginAssemblies()
            => Directory.GetFiles(AppContext.BaseDirectory, "plugin.json")
                .Select(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("FileName").GetString())
                .Select(name => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name)))
                .ToArray();

        private static IEnumerable<T> Instances<T>(Assembly[] assemblies)
            => assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.IsClass)
                .Select(t => (T)Activator.CreateInstance(t));

        public static void AddStoreHost(this IServiceCollection services, IConfiguration configuration, Assembly[] pluginAssemblies)
        {
            //Every TikTok call of the plug-in goes to the stand-in server the setting names
            var apiUrl = new Uri(configuration["TikTokShopApi:Url"]);
            services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlers => handlers.AdditionalHandlers.Add(new TikTokShopApiRedirectHandler(apiUrl))));
            services.AddSingleton(new TikTokShopApiRedirectHandler(apiUrl));
            services.AddHostedService<ScheduleTaskRunner>();

            foreach (var startup in Instances<INopStartup>(pluginAssemblies).OrderBy(s => s.Order))
                startup.ConfigureServices(services, configuration);
        }

        /// <summary>Creates the store's tables, seeds a store on first run and installs the plug-ins not installed yet.</summary>
        public static async Task PrepareStoreAsync(IServiceProvider services, string connectionString)
        {
            new MigrationManager(connectionString).ApplyUpMigrations(typeof(StoreHost).Assembly);

            using var scope = services.CreateScope();
            if (!scope.ServiceProvider.GetRequiredService<IRepository<Store>>().Table.Any())
                await SeedAsync(scope.ServiceProvider);

            var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
            foreach (var descriptor in pluginService.GetPluginDescriptors().Where(d => !d.Installed))
                await pluginService.InstallPluginAsync(descriptor, scope.ServiceProvider);
        }

        /// <summary>One store, language, currency, measures and the administrator.</summary>
        private static async Task SeedAsync(IServiceProvider services)
        {
            T Repository<T>() => services.GetRequiredService<T>();
            var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 };
            await Repository<IRepository<Language>>().InsertAsync(language);
            await Repository<IRepository<Store>>().InsertAsync(new Store { Name = "Your store", Url = "http://127.0.0.1:5000/", DefaultLanguageId = language.Id });

            var currency = new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true, DisplayOrder = 1 };
            await Repository<IRepository<Currency>>().InsertAsync(currency);
            var inch = new MeasureDimension { Name = "inch(es)", SystemKeyword = "inch", Ratio = 1, DisplayOrder = 1 };
            await Repository<IRepository<MeasureDimension>>().InsertAsync(inch);
            await Repository<IRepository<MeasureDimension>>().InsertAsync(new MeasureDimension { Name = "millimetre(s)", SystemKeyword = "millimetre", Ratio = 25.4M, DisplayOrder = 2 });
            var pound = new MeasureWeight { Name = "lb(s)", SystemKeyword = "lb", Ratio = 1, DisplayOrder = 1 };
            await Repository<IRepository<MeasureWeight>>().InsertAsync(pound);
            await Repository<IRepository<MeasureWeight>>().InsertAsync(new MeasureWeight { Name = "kg(s)", SystemKeyword = "kg", Ratio = 0.45359237M, DisplayOrder = 2 });

            var settings = Repository<ISettingService>();
            await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id, PrimaryExchangeRateCurrencyId = currency.Id });
            await settings.SaveSettingAsync(new MeasureSettings { BaseDimensionId = inch.Id, BaseWeightId = pound.Id });

            var roles = Repository<IRepository<CustomerRole>>();
            var administrators = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true, IsSystemRole = true };
            await roles.InsertAsync(administrators);
            await roles.InsertAsync(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true });
            var admin = new Customer { CustomerGuid = Guid.NewGuid(), Username = "admin@yourstore.com", Email = "admin@yourstore.com", Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
            await Repository<IRepository<Customer>>().InsertAsync(admin);
            await Repository<IRepository<CustomerCustomerRoleMapping>>().InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = administrators.Id });
        }

        public static void Configure(WebApplication app, Assembly[] pluginAssemblies)
        {
            app.Use(async (context, next) =>
            {
                //The seller's authorization page is the stand-in's too
                context.Response.OnStarting(() =>
                {
                    var location = context.Response.Headers.Location.ToString();
                    if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Host.EndsWith("tiktokshop.com", StringComparison.OrdinalIgnoreCase))
                        context.Response.Headers.Location = new StringValues(context.RequestServices.GetRequiredService<TikTokShopApiRedirectHandler>().Redirect(uri).ToString());
                    return Task.CompletedTask;
                });
                await next();
            });
            app.UseRouting();
            foreach (var startup in Instances<INopStartup>(pluginAssemblies).OrderBy(s => s.Order))
                startup.Configure(app);

            foreach (var routeProvider in Instances<IRouteProvider>(pluginAssemblies).OrderByDescending(r => r.Priority))
                routeProvider.RegisterRoutes(app);
            app.MapControllerRoute("admin", "Admin/{controller}/{action=Index}/{id?}", new { area = "Admin" });
            app.MapControllerRoute("default", "{controller=AdminHome}/{action=Index}/{id?}");
        }

        /// <summary>Runs one schedule task and records its times.</summary>
        public static async Task<string> RunTaskAsync(IServiceProvider services, ScheduleTask task)
        {
            var taskService = services.GetRequiredService<IScheduleTaskService>();
            task.LastStartUtc = DateTime.UtcNow;
            string error = null;
            try
            {
                var type = Type.GetType(task.Type) ?? throw new NopException($"Schedule task type {task.Type} is not found");
                var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(services, type);
                await instance.ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                // A failure only keeps its message, which the caller shows or drops. The
                // nopCommerce task runner also logs the error and, when the task's StopOnError
                // flag is set, disables the task.
                error = exception.Message;
            }
            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            return error;
        }
    }

    /// <summary>The store's own tables: one per entity of the stand-in.</summary>
    [NopMigration("2020/01/01 00:00:00:0000000", "Store base schema")]
    public class StoreSchemaMigration : Migration
    {
        public override void Up()
        {
            foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(t => typeof(BaseEntity).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (!Schema.Table(type.Name).Exists())
                    Create.TableFor(type);
            }
        }

        public override void Down()
        {
        }
    }

    /// <summary>Sends a request meant for TikTok Shop to the configured stand-in: scheme, host and port replaced.</summary>
    public class TikTokShopApiRedirectHandler : DelegatingHandler
    {
        private readonly Uri _target;

        public TikTokShopApiRedirectHandler(Uri target)
        {
            _target = target;
        }

        public Uri Redirect(Uri uri) => new UriBuilder(uri) { Scheme = _target.Scheme, Host = _target.Host, Port = _target.Port }.Uri;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = Redirect(request.RequestUri);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Runs the enabled schedule tasks on their periods.</summary>
    public class ScheduleTaskRunner : BackgroundService
    {
        private readonly IServiceProvider _services;

        public ScheduleTaskRunner(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Every 30 seconds this checks all tasks in one pass and runs the due ones one after
        /// another. A task whose period is shorter than 30 seconds therefore runs at most once per
        /// pass. nopCommerce instead keeps a timer for each task that calls the task's run address
        /// over HTTP.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                using var scope = _services.CreateScope();
                foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                {
                    if ((task.LastStartUtc ?? DateTime.MinValue).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                        await StoreHost.RunTaskAsync(scope.ServiceProvider, task);
                }
            }
        }
    }

    /// <summary>Serves "~/Plugins/{system name}/..." views from the files copied beside the host.</summary>
    public class PluginViewsFileProvider : IFileProvider
    {
        private readonly PhysicalFileProvider _files;
        private readonly string[] _prefixes;

        public PluginViewsFileProvider(string root, Assembly[] pluginAssemblies)
        {
            _files = new PhysicalFileProvider(root);
            _prefixes = pluginAssemblies.Select(a => $"/Plugins/{Nop.Services.NopCoreServiceCollectionExtensions.LoadPluginDescriptor(a).SystemName}").ToArray();
        }

        private string Map(string path) => _prefixes.FirstOrDefault(p => path.StartsWith(p + "/")) is { } prefix ? path[prefix.Length..] : null;

        public IFileInfo GetFileInfo(string subpath) => Map(subpath) is { } path ? _files.GetFileInfo(path) : new NotFoundFileInfo(subpath);

        public IDirectoryContents GetDirectoryContents(string subpath) => Map(subpath) is { } path ? _files.GetDirectoryContents(path) : NotFoundDirectoryContents.Singleton;

        public IChangeToken Watch(string filter) => _files.Watch(Map(filter) ?? filter);
    }
}
