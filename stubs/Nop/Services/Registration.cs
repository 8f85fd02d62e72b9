// Stand-in for nopCommerce's service registration: the store's domain services (scoped) and their settings.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Services
{
    public static class NopServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the work context, web helper, catalog, customer, directory, order, shipping, store, tax, media, security,
        /// logging, notification and date/time services, and the settings classes they and the plug-in inject.
        /// The data layer, cache, settings, localization, events and file provider are registered by the host.
        /// </summary>
        public static IServiceCollection AddNopDomainServices(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();

            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IWebHelper, WebHelper>();

            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<IManufacturerService, ManufacturerService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
            services.AddScoped<ISpecificationAttributeService, SpecificationAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IMeasureService, MeasureService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IPictureService, PictureService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IEncryptionService, EncryptionService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IShipmentService, ShipmentService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<ITaxService, TaxService>();

            // Only these eight settings classes are registered in this stub; nopCommerce registers
            // every ISettings type it finds.
            AddSettings<AddressSettings>(services);
            AddSettings<CurrencySettings>(services);
            AddSettings<CustomerSettings>(services);
            AddSettings<DateTimeSettings>(services);
            AddSettings<MeasureSettings>(services);
            AddSettings<OrderSettings>(services);
            AddSettings<SecuritySettings>(services);
            AddSettings<TaxSettings>(services);

            return services;
        }

        /// <summary>
        /// Settings are loaded here with no store id; nopCommerce passes the current store's id to
        /// LoadSettingAsync, and both block on the result once per scope.
        /// </summary>
        private static void AddSettings<TSettings>(IServiceCollection services) where TSettings : class, ISettings, new()
            => services.AddScoped(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>().Result);
    }
}
