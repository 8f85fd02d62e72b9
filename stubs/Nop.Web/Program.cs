// Stand-in host for nopCommerce: creates the store's database, installs the plug-in on first start,
// runs its start-up code and routes, serves a small admin and runs the schedule tasks.
using System.Text.RegularExpressions;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web;

var builder = WebApplication.CreateBuilder(args);
var root = builder.Environment.ContentRootPath;
var connectionString = Regex.Replace(builder.Configuration.GetConnectionString("Store"), "Data Source=([^;]+)", match => "Data Source=" + Path.Combine(root, match.Groups[1].Value));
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
