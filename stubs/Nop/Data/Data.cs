// Stand-in for nopCommerce's data layer (Nop.Data): linq2db over SQLite, table = entity class name, Id identity.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data
{
    /// <summary>Which properties of an entity are columns, shared by the table builder and the query mapping.</summary>
    public static class NopMapping
    {
        private static readonly Type[] _simpleTypes =
            [typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(byte[]), typeof(TimeSpan)];

        public static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return (type.IsPrimitive || _simpleTypes.Contains(type)) && !type.IsEnum;
        }

        public static IEnumerable<PropertyInfo> GetColumns(Type entityType)
            => entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimpleType(p.PropertyType))
                .OrderBy(p => p.Name == nameof(BaseEntity.Id) ? 0 : 1);

        public static MappingSchema MappingSchema { get; } = CreateMappingSchema();

        private static MappingSchema CreateMappingSchema()
        {
            var schema = new MappingSchema();
            schema.AddMetadataReader(new EntityMetadataReader());
            return schema;
        }

        private class EntityMetadataReader : IMetadataReader
        {
            public MappingAttribute[] GetAttributes(Type type)
                => typeof(BaseEntity).IsAssignableFrom(type) ? [new TableAttribute(type.Name)] : [];

            public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
            {
                if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                    return [];
                if (property.Name == nameof(BaseEntity.Id))
                    return [new ColumnAttribute { IsPrimaryKey = true, IsIdentity = true }];
                return GetColumns(type).Any(p => p.Name == property.Name) ? [new ColumnAttribute()] : [new NotColumnAttribute()];
            }

            public MemberInfo[] GetDynamicColumns(Type type) => [];

            public string GetObjectID() => nameof(EntityMetadataReader);
        }
    }

    public interface INopDataProvider
    {
        ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;
        DataConnection CreateDataConnection();
    }

    /// <summary>SQLite through linq2db; each query opens the file and closes it again.</summary>
    public class SqLiteNopDataProvider : INopDataProvider
    {
        private readonly DataOptions _options;

        public SqLiteNopDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
            _options = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(NopMapping.MappingSchema);
        }

        public string ConnectionString { get; }

        public ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity
            => new DataContext(_options).GetTable<TEntity>();

        public DataConnection CreateDataConnection() => new(_options);
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true, bool useShortTermCache = false);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly INopDataProvider _dataProvider;

        public EntityRepository(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

        /// <summary>
        /// The cache key, includeDeleted and short-term cache arguments are ignored in this stub;
        /// nopCommerce caches the lookup and, when includeDeleted is false, returns null for a
        /// soft-deleted entity.
        /// </summary>
        public async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true, bool useShortTermCache = false)
            => id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value) : null;

        public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            if (ids?.Any() != true)
                return new List<TEntity>();

            var entities = await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();
            return ids.Select(id => entities.FirstOrDefault(entity => entity.Id == id)).Where(entity => entity != null).ToList();
        }

        /// <summary>
        /// includeDeleted is ignored here; nopCommerce leaves soft-deleted entities out when it is
        /// false.
        /// </summary>
        public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true)
            => await (func?.Invoke(Table) ?? Table).ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);

        /// <summary>
        /// publishEvent is ignored by insert, update and delete in this stub, so no entity events
        /// reach consumers; nopCommerce publishes inserted, updated or deleted events when it is
        /// true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var connection = _dataProvider.CreateDataConnection();
            entity.Id = await connection.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var connection = _dataProvider.CreateDataConnection();
            await connection.UpdateAsync(entity);
        }

        /// <summary>
        /// Here the row is always removed; nopCommerce marks a soft-deletable entity Deleted and
        /// updates it instead.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var connection = _dataProvider.CreateDataConnection();
            await connection.DeleteAsync(entity);
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
            => await _dataProvider.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}

namespace System.Linq
{
    /// <summary>The store's async query helpers, forwarding to linq2db.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
            => LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source)
            => LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate)
            => LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source)
            => LinqToDB.Async.AsyncExtensions.AnyAsync(source);

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate)
            => LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source)
            => LinqToDB.Async.AsyncExtensions.CountAsync(source);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate)
            => LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate);

        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await source.CountAsync();
            var data = getOnlyTotalCount ? new List<T>()
                : await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
            return new PagedList<T>(data, pageIndex, pageSize, count);
        }
    }

    /// <summary>The store's async helpers over plain sequences.</summary>
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }

        public static async Task<List<TSource>> ToListAsync<TSource>(this IAsyncEnumerable<TSource> source)
        {
            var list = new List<TSource>();
            await foreach (var item in source)
                list.Add(item);
            return list;
        }
    }
}
