// Stand-in for nopCommerce's common services (Nop.Services.Common): addresses and generic attributes.
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
        Task DeleteAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        public Task InsertAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);
            // CreatedOnUtc is kept here when it is already set. nopCommerce's AddressService
            // overwrites it with the current UTC time on every insert.
            if (address.CreatedOnUtc == default)
                address.CreatedOnUtc = DateTime.UtcNow;
            //a country or state of 0 means none
            if (address.CountryId == 0)
                address.CountryId = null;
            if (address.StateProvinceId == 0)
                address.StateProvinceId = null;
            return _addressRepository.InsertAsync(address);
        }

        /// <summary>
        /// This stub passes the address straight to the repository. nopCommerce's
        /// UpdateAddressAsync first checks it for null and turns a CountryId or StateProvinceId of
        /// 0 into null, as insert does.
        /// </summary>
        public Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);

        public Task DeleteAddressAsync(Address address) => _addressRepository.DeleteAsync(address);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values stored as invariant strings under (entity class name, entity id, key, store); saving an empty value deletes the row.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table
                .Where(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId)
                .OrderBy(a => a.Id)
                .FirstOrDefaultAsync();
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            if (string.IsNullOrEmpty(attribute?.Value))
                return defaultValue;

            var type = Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType);
            return (TPropType)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(attribute.Value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = value == null ? string.Empty : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value) ?? string.Empty;
            var attribute = await FindAsync(entity, key, storeId);

            if (attribute == null)
            {
                if (!string.IsNullOrWhiteSpace(text))
                    await _genericAttributeRepository.InsertAsync(new GenericAttribute
                    {
                        EntityId = entity.Id,
                        KeyGroup = entity.GetType().Name,
                        Key = key,
                        Value = text,
                        StoreId = storeId,
                        CreatedOrUpdatedDateUTC = DateTime.UtcNow
                    });
            }
            else if (string.IsNullOrWhiteSpace(text))
                await _genericAttributeRepository.DeleteAsync(attribute);
            else
            {
                attribute.Value = text;
                attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }
        }
    }
}
