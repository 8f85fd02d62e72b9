// Stand-in for nopCommerce's store services (Nop.Services.Stores): stores and store mappings.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public async Task<IList<Store>> GetAllStoresAsync()
            => await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();
    }

    public interface IStoreMappingService
    {
        Task<IList<int>> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    /// <summary>An entity limited to stores is allowed only where a StoreMapping row names it; store 0 allows everything.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        private readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
        {
            _storeMappingRepository = storeMappingRepository;
        }

        public async Task<IList<int>> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported
        {
            ArgumentNullException.ThrowIfNull(entity);
            var entityName = entity.GetType().Name;
            // The mappings are read from the repository on every call in this stub; nopCommerce
            // caches the store ids per entity.
            return await _storeMappingRepository.Table
                .Where(m => m.EntityId == entity.Id && m.EntityName == entityName)
                .Select(m => m.StoreId)
                .ToListAsync();
        }

        public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (entity == null)
                return false;
            if (storeId == 0 || !entity.LimitedToStores)
                return true;

            return (await GetStoresIdsWithAccessAsync(entity)).Contains(storeId);
        }
    }
}
