/*
 * Builds the host's services in process without a web server. A ServiceCollection gets the core
 * and host registrations with the plug-in assembly, the built provider is put into the static
 * engine context, and PrepareStoreAsync readies the SQLite database with the plug-in installed.
 * Tests then work through one long-lived scope via Get or Create, insert rows through
 * repositories, and reach non-public manager methods with InvokeAsync.
 */
using MelveVo.Plugin.Marketplace.TikTokShop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Web;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

/// <summary>
/// A store built the way the host builds it, over an SQLite database of its own, with the plug-in installed
/// </summary>
public sealed class TestStore : IAsyncDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "tts-tests-" + Guid.NewGuid().ToString("N"));

    public ServiceProvider Services { get; private set; }
    public IServiceScope Scope { get; private set; }
    public string ConnectionString { get; private set; }

    public static async Task<TestStore> CreateAsync()
    {
        var store = new TestStore();
        Directory.CreateDirectory(store._folder);
        // An absolute path into this store's own temp folder, so separate stores never share a
        // database file.
        store.ConnectionString = $"Data Source={Path.Combine(store._folder, "store.db")}";

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["TikTokShopApi:Url"] = "http://127.0.0.1:5081" })
            .Build();
        var plugins = new[] { typeof(TikTokShopPlugin).Assembly };
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddRouting();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddNopCore(store.ConnectionString, store._folder, plugins);
        services.AddStoreHost(configuration, plugins);

        store.Services = services.BuildServiceProvider();
        ((NopEngine)EngineContext.Current).ServiceProvider = store.Services;
        await StoreHost.PrepareStoreAsync(store.Services, store.ConnectionString);
        store.Scope = store.Services.CreateScope();
        return store;
    }

    /// <summary>
    /// Resolves from the one shared scope, so scoped services are the same instances for the whole
    /// test.
    /// </summary>
    public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// For types that are not registered: constructor parameters are filled from the scope.
    /// </summary>
    public T Create<T>() => ActivatorUtilities.CreateInstance<T>(Scope.ServiceProvider);

    public async Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
    {
        await Get<Nop.Data.IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>
    /// Calls a protected method of the manager: the work a licence-gated job does behind its gate
    /// </summary>
    public static async Task InvokeAsync(object target, string method, params object[] args) => await InvokeAsync<object>(target, method, args);

    /// <summary>
    /// Matches by name and argument count only, and public or non-public instance methods alike.
    /// The method must return a Task. Result is read by reflection from the task's runtime type
    /// because T is not known at compile time.
    /// </summary>
    public static async Task<T> InvokeAsync<T>(object target, string method, params object[] args)
    {
        var info = target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length);
        var task = (Task)info.Invoke(target, args);
        await task;
        return (T)task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>
    /// Disposes the scope before the provider, then clears SQLite pools so the file is released
    /// before the folder is deleted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Scope?.Dispose();
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(_folder, true);
        }
        catch (IOException)
        {
        }
    }
}
