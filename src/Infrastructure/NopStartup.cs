using FluentValidation;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
  /// <summary>
  /// Add and configure any of the middleware
  /// </summary>
  /// <param name="services">Collection of service descriptors</param>
  /// <param name="configuration">Configuration root of the application</param>
  public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
  {
    services.AddHttpClient<TikTokShopHttpClient>().WithProxy();

    //services
    services.AddScoped<TikTokShopManager>();
    services.AddScoped<TikTokShopAccountService>();
    services.AddScoped<TikTokShopListingService>();
    services.AddScoped<TikTokShopOrderService>();
    services.AddScoped<TikTokShopLogService>();
    services.AddScoped<TikTokShopListingBuilder>();

    //admin factories
    services.AddScoped<TikTokShopModelFactory>();

    //validators
    services.AddTransient<IValidator<AccountModel>, AccountValidator>();
    services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();
    //Test data logger
    services.AddScoped<TestDataPlugin>();
    services.AddScoped(_ => new ZENDATRALogger(true));
  }

  /// <summary>
  /// Configure the using of added middleware
  /// </summary>
  /// <param name="application">Builder for configuring an application's request pipeline</param>
  public void Configure(IApplicationBuilder application)
  {
  }

  /// <summary>
  /// Gets order of this startup configuration implementation
  /// </summary>
  public int Order => 3000;
}
