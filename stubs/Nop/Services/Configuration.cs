// Stand-in for nopCommerce's settings (Nop.Services.Configuration): one row a property, "class.property" keys.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
    }

    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static string Key<T>(string property) => $"{typeof(T).Name}.{property}".ToLowerInvariant();

        private static IEnumerable<System.Reflection.PropertyInfo> Properties<T>()
            => typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && TypeDescriptor.GetConverter(p.PropertyType).CanConvertFrom(typeof(string)));

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            var rows = await _settingRepository.Table.ToListAsync();
            foreach (var property in Properties<T>())
            {
                var key = Key<T>(property.Name);
                //The store's own value first, then the value for all stores
                var row = rows.FirstOrDefault(s => s.Name == key && s.StoreId == storeId) ?? rows.FirstOrDefault(s => s.Name == key && s.StoreId == 0);
                // A stored value that cannot be converted makes this stub throw. nopCommerce first
                // asks the converter's IsValid and, on false, leaves that property at its default.
                if (row != null)
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(row.Value));
            }
            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties<T>())
            {
                var key = Key<T>(property.Name);
                var value = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings)) ?? string.Empty;
                var row = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
                if (row == null)
                    await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
                else
                {
                    row.Value = value;
                    await _settingRepository.UpdateAsync(row);
                }
            }
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = $"{typeof(T).Name}.".ToLowerInvariant();
            // Every row whose name starts with the class prefix is deleted here, in all stores.
            // nopCommerce deletes only the rows named after T's current properties.
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        }
    }
}
