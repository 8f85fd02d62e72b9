// Stand-in for nopCommerce's cache (Nop.Core.Caching) over MemoryCache, with removal by prefix.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        /// <summary>Minutes the entry is kept.</summary>
        public int CacheTime { get; set; } = 60;

        public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var key = new CacheKey(Key) { CacheTime = CacheTime };
            if (keyObjects.Any())
                key.Key = string.Format(CultureInfo.InvariantCulture, Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            return key;
        }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>Cache over MemoryCache; keys are remembered so a prefix can be removed.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly IMemoryCache _memoryCache;
        private readonly ConcurrentDictionary<string, byte> _keys = new();

        public MemoryCacheManager(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Only single entities and decimals are turned into key text here; nopCommerce's cache key
        /// service also turns lists of ids or entities into one hash of their ids, whereas this
        /// stub formats such a list as it stands.
        /// </summary>
        private static object Parameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            _ => parameter
        };

        private static string Format(string text, object[] parameters)
            => parameters?.Any() == true ? string.Format(CultureInfo.InvariantCulture, text, parameters.Select(Parameter).ToArray()) : text;

        /// <summary>
        /// The key keeps the cache time of the key it was made from; nopCommerce sets it to the
        /// default cache time from its app settings.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
            => cacheKey.Create(Parameter, cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_memoryCache.TryGetValue(key.Key, out T value))
                return value;

            value = await acquire();
            if (value != null && key.CacheTime > 0)
                await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
            => Task.FromResult(_memoryCache.TryGetValue(key.Key, out T value) ? value : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data != null && key.CacheTime > 0)
            {
                _memoryCache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));
                _keys[key.Key] = 0;
            }
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = Format(prefix, prefixParameters);
            foreach (var key in _keys.Keys.Where(k => k.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).ToList())
            {
                _memoryCache.Remove(key);
                _keys.TryRemove(key, out _);
            }
            return Task.CompletedTask;
        }
    }
}
