// Stand-in for nopCommerce's engine (Nop.Core.Infrastructure): service locator, file provider, start-up hook.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure
{
    public interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
    }

    /// <summary>Resolves services from the host's provider.</summary>
    public class NopEngine : IEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the scope given, else the current request's, else the root.</summary>
        public T Resolve<T>(IServiceScope scope = null) where T : class
            => (scope?.ServiceProvider ?? ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider).GetService<T>();
    }

    public static class EngineContext
    {
        public static IEngine Current { get; set; } = new NopEngine();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>Maps "~/x" and "/x" under the application's root folder.</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string root)
        {
            _root = root;
        }

        public string MapPath(string path)
        {
            var full = Path.Combine(_root, path.TrimStart('~', '/', '\\').Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            return full;
        }
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}
