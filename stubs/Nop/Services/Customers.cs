// Stand-in for nopCommerce's customer services (Nop.Services.Customers): customers, passwords and roles.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task InsertCustomerAsync(Customer customer);
        Task UpdateCustomerAsync(Customer customer);
        Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
        Task InsertCustomerRoleAsync(CustomerRole customerRole);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
        Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
        Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerPassword> _customerPasswordRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

        public CustomerService(IRepository<Customer> customerRepository,
            IRepository<CustomerPassword> customerPasswordRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _customerRepository = customerRepository;
            _customerPasswordRepository = customerPasswordRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }


        /// <summary>The first customer with the e-mail (case-insensitive), deleted ones included.</summary>
        public async Task<Customer> GetCustomerByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            var normalized = email.Trim().ToUpperInvariant();
            return await _customerRepository.Table.Where(c => c.Email.ToUpper() == normalized).OrderBy(c => c.Id).FirstOrDefaultAsync();
        }

        public Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);

        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

        public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => _customerPasswordRepository.InsertAsync(customerPassword);

        public async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
            => string.IsNullOrWhiteSpace(systemName) ? null
                : await _customerRoleRepository.Table.Where(r => r.SystemName == systemName).OrderBy(r => r.Id).FirstOrDefaultAsync();

        public Task InsertCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.InsertAsync(customerRole);

        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return await (from role in _customerRoleRepository.Table
                          join mapping in _customerRoleMappingRepository.Table on role.Id equals mapping.CustomerRoleId
                          where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                          orderby role.Id
                          select role).ToListAsync();
        }

        /// <summary>
        /// In this stub, role system names match ignoring case, and a null or empty name just finds
        /// nothing. nopCommerce compares them with == and throws ArgumentNullException for a null
        /// or empty name.
        /// </summary>
        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
            => (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles))
                .Any(role => string.Equals(role.SystemName, customerRoleSystemName, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// A customer-role pair that already has a mapping is skipped here. nopCommerce's
        /// AddCustomerRoleMappingAsync inserts without checking for an existing pair.
        /// </summary>
        public async Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping)
        {
            ArgumentNullException.ThrowIfNull(roleMapping);
            if (!await _customerRoleMappingRepository.Table.AnyAsync(m => m.CustomerId == roleMapping.CustomerId && m.CustomerRoleId == roleMapping.CustomerRoleId))
                await _customerRoleMappingRepository.InsertAsync(roleMapping);
        }

        public async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(role);
            await _customerRoleMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);
        }
    }
}
