// Stand-in host for nopCommerce: creates the store's database, installs the plug-in on first start,
// runs its start-up code and routes, serves a small admin and runs the schedule tasks.
using Microsoft.Extensions.FileProviders;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web;

var builder = WebApplication.CreateBuilder(args);
var root = builder.Environment.ContentRootPath;
var connectionString = builder.Configuration.GetConnectionString("Store").Replace("Data Source=", $"Data Source={root}{Path.DirectorySeparatorChar}");
Directory.CreateDirectory(Path.Combine(root, "App_Data"));

var pluginAssemblies = StoreHost.FindPluginAssemblies();
builder.Services.AddNopCore(connectionString, root, pluginAssemblies);
builder.Services.AddStoreHost(builder.Configuration, pluginAssemblies);

var mvc = builder.Services.AddControllersWithViews().AddNopValidation();
foreach (var assembly in pluginAssemblies)
    mvc.AddApplicationPart(assembly);
mvc.AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PluginViewsFileProvider(AppContext.BaseDirectory, pluginAssemblies)));

var app = builder.Build();
((NopEngine)EngineContext.Current).ServiceProvider = app.Services;

await StoreHost.PrepareStoreAsync(app.Services, connectionString);
StoreHost.Configure(app, pluginAssemblies);

app.Run();
