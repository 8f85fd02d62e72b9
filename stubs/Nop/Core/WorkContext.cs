// Stand-in for nopCommerce's work context and web helper (Nop.Core). Sign-in is not rebuilt:
// the current customer is always the store's one administrator.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core
{
    /// <summary>
    /// Only the customer getter is here; nopCommerce's interface also sets the current customer and
    /// gives the working language and currency.
    /// </summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    /// <summary>The current customer is the administrator: the first active customer in the Administrators role, else customer 1.</summary>
    public class WebWorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private Customer _cachedCustomer;

        public WebWorkContext(IRepository<Customer> customerRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
            IRepository<CustomerRole> customerRoleRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
            _customerRoleRepository = customerRoleRepository;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var adminName = NopCustomerDefaults.AdministratorsRoleName;
            var admin = await (from customer in _customerRepository.Table
                               join mapping in _customerRoleMappingRepository.Table on customer.Id equals mapping.CustomerId
                               join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                               where role.SystemName == adminName && role.Active && customer.Active && !customer.Deleted
                               orderby customer.Id
                               select customer).FirstOrDefaultAsync();

            // With no active administrator this gives customer 1, or null when there is none;
            // nopCommerce would fall back to a guest customer instead.
            return _cachedCustomer = admin ?? await _customerRepository.GetByIdAsync(1);
        }
    }

    /// <summary>
    /// nopCommerce's interface has many more members, such as the current page URL and the client
    /// IP address.
    /// </summary>
    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }

    /// <summary>The store's location from the current request, or the first store's URL outside a request.</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            string location;
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request != null && request.Host.HasValue)
                location = $"{request.Scheme}://{request.Host}{request.PathBase}";
            else
            {
                var store = _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefault();
                location = store?.Url ?? string.Empty;
            }

            if (useSsl.HasValue && Uri.TryCreate(location, UriKind.Absolute, out var uri))
                location = new UriBuilder(uri) { Scheme = useSsl.Value ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri.ToString();

            return location.TrimEnd('/') + "/";
        }
    }
}
