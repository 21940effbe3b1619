using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using CacheManager.Core.Logging;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// The in-memory cache handle: a concurrent dictionary keyed by region and key.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public class AsyncDictionaryCacheHandle<TCacheValue> : AsyncBaseCacheHandle<TCacheValue>
    {
        private readonly ConcurrentDictionary<(string Region, string Key), CacheItem<TCacheValue>> _items =
            new ConcurrentDictionary<(string Region, string Key), CacheItem<TCacheValue>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncDictionaryCacheHandle{TCacheValue}"/> class.
        /// </summary>
        /// <param name="managerConfiguration">The configuration of the cache manager.</param>
        /// <param name="configuration">The configuration of this handle.</param>
        public AsyncDictionaryCacheHandle(ICacheManagerConfiguration managerConfiguration, CacheHandleConfiguration configuration)
            : base(managerConfiguration, configuration)
        {
        }

        /// <inheritdoc />
        protected override ILogger Logger => TraceLogger.Instance;

        /// <inheritdoc />
        public override async Task<int> GetCountAsync()
        {
            var count = 0;
            foreach (var key in _items.Keys)
            {
                if (await GetLiveItemAsync(key).ConfigureAwait(false) != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <inheritdoc />
        public override Task ClearAsync()
        {
            _items.Clear();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task ClearRegionAsync(string region)
        {
            foreach (var key in _items.Keys)
            {
                if (key.Region == region)
                {
                    _items.TryRemove(key, out _);
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task<bool> ExistsAsync(string key) =>
            await GetLiveItemAsync((null, key)).ConfigureAwait(false) != null;

        /// <inheritdoc />
        public override async Task<bool> ExistsAsync(string key, string region) =>
            await GetLiveItemAsync((region, key)).ConfigureAwait(false) != null;

        /// <inheritdoc />
        protected override Task InternalInitializeAsync() => Task.CompletedTask;

        /// <inheritdoc />
        protected override async Task<bool> AddInternalPreparedAsync(CacheItem<TCacheValue> item)
        {
            // An expired item is removed here, so its key counts as missing.
            await GetLiveItemAsync((item.Region, item.Key)).ConfigureAwait(false);
            return _items.TryAdd((item.Region, item.Key), item);
        }

        /// <inheritdoc />
        protected override Task PutInternalPreparedAsync(CacheItem<TCacheValue> item)
        {
            _items[(item.Region, item.Key)] = item;
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key) => AccessAsync((null, key));

        /// <inheritdoc />
        protected override Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key, string region) =>
            AccessAsync((region, key));

        /// <inheritdoc />
        protected override Task<bool> RemoveInternalAsync(string key) => Task.FromResult(_items.TryRemove((null, key), out _));

        /// <inheritdoc />
        protected override Task<bool> RemoveInternalAsync(string key, string region) =>
            Task.FromResult(_items.TryRemove((region, key), out _));

        private static bool IsExpired(CacheItem<TCacheValue> item)
        {
            switch (item.ExpirationMode)
            {
                case ExpirationMode.Absolute:
                    return DateTime.UtcNow - item.CreatedUtc >= item.ExpirationTimeout;
                case ExpirationMode.Sliding:
                    return DateTime.UtcNow - item.LastAccessedUtc >= item.ExpirationTimeout;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A get is an access, so it restarts a sliding expiration.
        /// </summary>
        private async Task<CacheItem<TCacheValue>> AccessAsync((string Region, string Key) key)
        {
            var item = await GetLiveItemAsync(key).ConfigureAwait(false);
            if (item != null)
            {
                item.LastAccessedUtc = DateTime.UtcNow;
            }

            return item;
        }

        /// <summary>
        /// Gets the item unless it expired; an expired item is removed and reported.
        /// </summary>
        private async Task<CacheItem<TCacheValue>> GetLiveItemAsync((string Region, string Key) key)
        {
            if (!_items.TryGetValue(key, out var item))
            {
                return null;
            }

            if (!IsExpired(item))
            {
                return item;
            }

            // Removing the pair, not the key, leaves an item put meanwhile in place.
            if (((ICollection<KeyValuePair<(string Region, string Key), CacheItem<TCacheValue>>>)_items)
                .Remove(new KeyValuePair<(string Region, string Key), CacheItem<TCacheValue>>(key, item)))
            {
                await TriggerCacheSpecificRemoveAsync(item.Key, item.Region, CacheItemRemovedReason.Expired, item.Value)
                    .ConfigureAwait(false);
            }

            return null;
        }
    }
}
