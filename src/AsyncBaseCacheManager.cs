/*
 * Runs each cache operation over an ordered array of handles built from configuration: reads take
 * the item from the first layer holding it and copy it into earlier layers, while adds and updates
 * are decided by the last layer, after which earlier layers are overwritten or emptied. Changes
 * are announced through an optional backplane; its reports, and a handle's own removals, make the
 * layers here drop their copies. Add-or-update and get-or-add retry up to a bound, as an item can
 * appear or vanish between steps. InitializeAsync initializes handles and backplane once under a
 * reentrant lock, then subscribes to their events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CacheManager.Core.AsyncLock;
using CacheManager.Core.Internal;
using CacheManager.Core.Logging;
using CacheManager.Core.Utility;

namespace CacheManager.Core
{
    /// <summary>
    /// The cache manager: runs every operation over the configured cache handles, first layer
    /// first, keeps the layers consistent, and keeps other caches consistent through the
    /// configured backplane.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public class AsyncBaseCacheManager<TCacheValue> : AsyncBaseCache<TCacheValue>, IAsyncCacheManager<TCacheValue>
    {
        /// <summary>
        /// Serializes InitializeAsync so concurrent callers initialize handles and backplane once;
        /// being reentrant, a flow that already holds it can take it again without waiting.
        /// </summary>
        private readonly ReentrantAsyncLock _initializeLock = new ReentrantAsyncLock();
        /// <summary>
        /// Layers in configured order: index 0 is read first, and the last one decides adds and
        /// runs updates. The constructor never leaves it empty, since zero configurations throw and
        /// Select keeps one handle per configuration.
        /// </summary>
        private readonly AsyncBaseCacheHandle<TCacheValue>[] _handles;
        /// <summary>
        /// Stays null when no backplane type is configured; each use checks for null first.
        /// </summary>
        private readonly AsyncCacheBackplane _backplane;
        /// <summary>
        /// Default bound for the update and add-or-update overloads that take none, and the only
        /// bound of the get-or-add loop.
        /// </summary>
        private readonly int _maxRetries;
        /// <summary>
        /// Volatile so IsInitialized, read without the lock, sees the flag that InitializeAsync
        /// sets last.
        /// </summary>
        private volatile bool _initialized;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncBaseCacheManager{TCacheValue}"/> class
        /// and creates its cache handles and backplane.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <exception cref="InvalidOperationException">No cache handle is configured.</exception>
        public AsyncBaseCacheManager(ICacheManagerConfiguration configuration)
        {
            Guard.NotNull(configuration, nameof(configuration));
            // Without at least one handle, LastHandle would index -1 and every read loop would
            // find nothing.
            if (configuration.CacheHandleConfigurations.Count == 0)
            {
                throw new InvalidOperationException($"No cache handle is configured for cache '{configuration.Name}'.");
            }

            _maxRetries = configuration.MaxRetries;
            // One handle per configuration entry, created in that order, which fixes the layer
            // order every loop below relies on.
            _handles = configuration.CacheHandleConfigurations
                .Select(handle => CreateHandle(configuration, handle))
                .ToArray();

            if (configuration.BackplaneType != null)
            {
                // Built by reflection with the configuration as its only constructor argument; a
                // type without such a constructor, or not derived from AsyncCacheBackplane, throws
                // here rather than at first use.
                _backplane = (AsyncCacheBackplane)Activator.CreateInstance(configuration.BackplaneType, configuration);
            }
        }

        /// <inheritdoc />
        public bool IsInitialized => _initialized;

        /// <inheritdoc />
        protected override ILogger Logger => TraceLogger.Instance;

        /// <summary>
        /// The last layer decides adds and runs updates.
        /// </summary>
        private AsyncBaseCacheHandle<TCacheValue> LastHandle => _handles[_handles.Length - 1];

        /// <summary>
        /// A distributed handle is changed by the other cache itself, so only the others drop
        /// what the backplane reports.
        /// </summary>
        private IEnumerable<AsyncBaseCacheHandle<TCacheValue>> LocalHandles => _handles.Where(handle => !handle.IsDistributedCache);

        /// <inheritdoc />
        public async Task<IAsyncCacheManager<TCacheValue>> InitializeAsync()
        {
            // Checked before waiting on the lock, so a disposed manager fails at once.
            CheckDisposed();
            // Disposing the lock handle at the end of the block releases it on return and on
            // exception alike.
            await using ((await _initializeLock.LockAsync()).ConfigureAwait(false))
            {
                // A caller that waited while another one finished gets this instance back without
                // repeating any step.
                if (!_initialized)
                {
                    // Handles are initialized in layer order and before the backplane; if one
                    // throws, _initialized stays false and the next call starts over from the
                    // first handle.
                    foreach (var handle in _handles)
                    {
                        await handle.InitializeAsync().ConfigureAwait(false);
                    }

                    if (_backplane != null)
                    {
                        await _backplane.InitializeAsync().ConfigureAwait(false);
                    }

                    // Subscribing only after everything initialized keeps a failed attempt, which
                    // the next call repeats, from subscribing twice.
                    foreach (var handle in _handles)
                    {
                        // Each handle reports items it removed by itself, such as expired ones, so
                        // the other layers can drop them too.
                        handle.OnCacheSpecificRemoveAsync += OnCacheSpecificRemoveAsync;
                    }

                    if (_backplane != null)
                    {
                        // Changes and removals share one handler, because in both cases the copy
                        // here is stale and is simply dropped.
                        _backplane.ChangedAsync += OnBackplaneItemAsync;
                        _backplane.RemovedAsync += OnBackplaneItemAsync;
                        _backplane.ClearedAsync += OnBackplaneClearedAsync;
                        _backplane.ClearedRegionAsync += OnBackplaneClearedRegionAsync;
                    }

                    // Set only after all subscriptions, so IsInitialized is never true while
                    // events would still go unhandled.
                    _initialized = true;
                }

                return this;
            }
        }

        #region Get, Add, Put, Remove, Exists, Clear

        /// <inheritdoc />
        public override async Task<bool> ExistsAsync(string key)
        {
            // Stops at the first layer that has the key; unlike a get, it copies nothing into the
            // earlier layers.
            Guard.NotNullOrWhiteSpace(key, nameof(key));
            CheckDisposed();
            foreach (var handle in _handles)
            {
                if (await handle.ExistsAsync(key).ConfigureAwait(false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <inheritdoc />
        public override async Task<bool> ExistsAsync(string key, string region)
        {
            Guard.NotNullOrWhiteSpace(key, nameof(key));
            Guard.NotNullOrWhiteSpace(region, nameof(region));
            CheckDisposed();
            foreach (var handle in _handles)
            {
                if (await handle.ExistsAsync(key, region).ConfigureAwait(false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <inheritdoc />
        public override async Task ClearAsync()
        {
            // Clears every layer here, distributed ones included, and then tells other caches
            // through the backplane; their handler clears only their non-distributed layers.
            CheckDisposed();
            foreach (var handle in _handles)
            {
                await handle.ClearAsync().ConfigureAwait(false);
            }

            if (_backplane != null)
            {
                await _backplane.NotifyClearAsync().ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public override async Task ClearRegionAsync(string region)
        {
            // The region must be non-blank; layers and backplane are handled as in a full clear.
            Guard.NotNullOrWhiteSpace(region, nameof(region));
            CheckDisposed();
            foreach (var handle in _handles)
            {
                await handle.ClearRegionAsync(region).ConfigureAwait(false);
            }

            if (_backplane != null)
            {
                await _backplane.NotifyClearRegionAsync(region).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected internal override async Task<bool> AddInternalAsync(CacheItem<TCacheValue> item)
        {
            CheckDisposed();
            // The last layer alone decides whether the key is new: false means it already held the
            // key, and then no other layer is touched and nothing is announced.
            if (!await LastHandle.AddAsync(item).ConfigureAwait(false))
            {
                return false;
            }

            // A copy the other layers still hold is older than the added item, so it is replaced.
            foreach (var handle in _handles.Take(_handles.Length - 1))
            {
                // Put rather than Add, so an earlier layer holding an old copy is overwritten
                // instead of keeping it.
                await handle.PutAsync(item).ConfigureAwait(false);
            }

            // Announced only after every layer holds the new item.
            await NotifyChangeAsync(item.Key, item.Region, CacheItemChangedEventAction.Add).ConfigureAwait(false);
            return true;
        }

        /// <inheritdoc />
        protected internal override async Task PutInternalAsync(CacheItem<TCacheValue> item)
        {
            CheckDisposed();
            // Writes every layer from first to last with no check whether the key exists, then
            // announces the put.
            foreach (var handle in _handles)
            {
                await handle.PutAsync(item).ConfigureAwait(false);
            }

            await NotifyChangeAsync(item.Key, item.Region, CacheItemChangedEventAction.Put).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key) =>
            GetItemAsync(key, null);

        /// <inheritdoc />
        protected override Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key, string region) =>
            GetItemAsync(key, region);

        /// <inheritdoc />
        protected override Task<bool> RemoveInternalAsync(string key) => RemoveItemAsync(key, null);

        /// <inheritdoc />
        protected override Task<bool> RemoveInternalAsync(string key, string region) => RemoveItemAsync(key, region);

        #endregion Get, Add, Put, Remove, Exists, Clear

        #region AddOrUpdate

        /// <inheritdoc />
        public Task<TCacheValue> AddOrUpdateAsync(string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            AddOrUpdateAsync(new CacheItem<TCacheValue>(key, addValue), updateValue, _maxRetries);

        /// <inheritdoc />
        public Task<TCacheValue> AddOrUpdateAsync(string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            AddOrUpdateAsync(new CacheItem<TCacheValue>(key, region, addValue), updateValue, _maxRetries);

        /// <inheritdoc />
        public Task<TCacheValue> AddOrUpdateAsync(string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            AddOrUpdateAsync(new CacheItem<TCacheValue>(key, addValue), updateValue, maxRetries);

        /// <inheritdoc />
        public Task<TCacheValue> AddOrUpdateAsync(string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            AddOrUpdateAsync(new CacheItem<TCacheValue>(key, region, addValue), updateValue, maxRetries);

        /// <inheritdoc />
        public Task<TCacheValue> AddOrUpdateAsync(CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            AddOrUpdateAsync(addItem, updateValue, _maxRetries);

        /// <inheritdoc />
        public async Task<TCacheValue> AddOrUpdateAsync(CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            // Worked case with maxRetries 2: when every update finds the key gone, adds are tried
            // with tries 0, 1 and 2, and after the third such update GetUpdatedValue throws
            // because the state is not Success. The same bound is also handed to the last handle's
            // own update.
            Guard.NotNull(addItem, nameof(addItem));
            Guard.NotNull(updateValue, nameof(updateValue));

            for (var tries = 0; ; tries++)
            {
                // A successful add returns the value that was passed in, without calling
                // updateValue.
                if (await AddAsync(addItem).ConfigureAwait(false))
                {
                    return addItem.Value;
                }

                var result = await UpdateItemAsync(addItem.Key, addItem.Region, updateValue, maxRetries).ConfigureAwait(false);
                // Any state other than a vanished item ends the loop at once; GetUpdatedValue
                // returns the new value on success and throws otherwise.
                if (result.UpdateState != UpdateItemResultState.ItemDidNotExist || tries >= maxRetries)
                {
                    return GetUpdatedValue(addItem.Key, result);
                }

                // The item vanished between the add and the update, so the add is tried again.
            }
        }

        #endregion AddOrUpdate

        #region GetOrAdd

        /// <inheritdoc />
        public async Task<TCacheValue> GetOrAddAsync(string key, TCacheValue value) =>
            (await GetOrAddItemAsync(key, null, (k, r) => Task.FromResult(CreateItem(k, r, value))).ConfigureAwait(false)).Value;

        /// <inheritdoc />
        public async Task<TCacheValue> GetOrAddAsync(string key, string region, TCacheValue value) =>
            (await GetOrAddItemAsync(key, CheckRegion(region), (k, r) => Task.FromResult(CreateItem(k, r, value))).ConfigureAwait(false)).Value;

        /// <inheritdoc />
        public async Task<TCacheValue> GetOrAddAsync(string key, Func<string, Task<TCacheValue>> valueFactory) =>
            (await GetOrAddItemAsync(key, null, ToItemFactory(IgnoreRegion(valueFactory))).ConfigureAwait(false)).Value;

        /// <inheritdoc />
        public async Task<TCacheValue> GetOrAddAsync(string key, string region, Func<string, string, Task<TCacheValue>> valueFactory) =>
            (await GetOrAddItemAsync(key, CheckRegion(region), ToItemFactory(valueFactory)).ConfigureAwait(false)).Value;

        /// <inheritdoc />
        public Task<CacheItem<TCacheValue>> GetOrAddAsync(string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory) =>
            GetOrAddItemAsync(key, null, IgnoreRegion(valueFactory));

        /// <inheritdoc />
        public Task<CacheItem<TCacheValue>> GetOrAddAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory) =>
            GetOrAddItemAsync(key, CheckRegion(region), valueFactory);

        /// <inheritdoc />
        public async Task<(bool, TCacheValue)> TryGetOrAddAsync(string key, Func<string, Task<TCacheValue>> valueFactory)
        {
            // A factory returning null, or adds that kept losing to other callers until the
            // retries ran out, yield (false, default) instead of an exception.
            var (success, item) = await TryGetOrAddItemAsync(key, null, ToItemFactory(IgnoreRegion(valueFactory))).ConfigureAwait(false);
            return success ? (true, item.Value) : (false, default);
        }

        /// <inheritdoc />
        public async Task<(bool, TCacheValue)> TryGetOrAddAsync(string key, string region, Func<string, string, Task<TCacheValue>> valueFactory)
        {
            // Same as the region-less form, with a region that CheckRegion rejects when null or
            // blank.
            var (success, item) = await TryGetOrAddItemAsync(key, CheckRegion(region), ToItemFactory(valueFactory)).ConfigureAwait(false);
            return success ? (true, item.Value) : (false, default);
        }

        /// <inheritdoc />
        public Task<(bool, CacheItem<TCacheValue>)> TryGetOrAddAsync(string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory) =>
            TryGetOrAddItemAsync(key, null, IgnoreRegion(valueFactory));

        /// <inheritdoc />
        public Task<(bool, CacheItem<TCacheValue>)> TryGetOrAddAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory) =>
            TryGetOrAddItemAsync(key, CheckRegion(region), valueFactory);

        #endregion GetOrAdd

        #region Update

        /// <inheritdoc />
        public Task<TCacheValue> UpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            UpdateAsync(key, updateValue, _maxRetries);

        /// <inheritdoc />
        public Task<TCacheValue> UpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            UpdateAsync(key, region, updateValue, _maxRetries);

        /// <inheritdoc />
        public async Task<TCacheValue> UpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            GetUpdatedValue(key, await UpdateItemAsync(key, null, updateValue, maxRetries).ConfigureAwait(false));

        /// <inheritdoc />
        public async Task<TCacheValue> UpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            GetUpdatedValue(key, await UpdateItemAsync(key, CheckRegion(region), updateValue, maxRetries).ConfigureAwait(false));

        /// <inheritdoc />
        public Task<(bool, TCacheValue)> TryUpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            TryUpdateAsync(key, updateValue, _maxRetries);

        /// <inheritdoc />
        public Task<(bool, TCacheValue)> TryUpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue) =>
            TryUpdateAsync(key, region, updateValue, _maxRetries);

        /// <inheritdoc />
        public async Task<(bool, TCacheValue)> TryUpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            ToTryResult(await UpdateItemAsync(key, null, updateValue, maxRetries).ConfigureAwait(false));

        /// <inheritdoc />
        public async Task<(bool, TCacheValue)> TryUpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries) =>
            ToTryResult(await UpdateItemAsync(key, CheckRegion(region), updateValue, maxRetries).ConfigureAwait(false));

        #endregion Update

        #region Expire

        /// <inheritdoc />
        public Task ExpireAsync(string key, ExpirationMode mode, TimeSpan timeout) =>
            ExpireItemAsync(key, null, mode, timeout);

        /// <inheritdoc />
        public Task ExpireAsync(string key, string region, ExpirationMode mode, TimeSpan timeout) =>
            ExpireItemAsync(key, CheckRegion(region), mode, timeout);

        /// <inheritdoc />
        public Task ExpireAsync(string key, DateTimeOffset absoluteExpiration) =>
            ExpireItemAsync(key, null, ExpirationMode.Absolute, absoluteExpiration - DateTimeOffset.UtcNow);

        /// <inheritdoc />
        public Task ExpireAsync(string key, string region, DateTimeOffset absoluteExpiration) =>
            ExpireItemAsync(key, CheckRegion(region), ExpirationMode.Absolute, absoluteExpiration - DateTimeOffset.UtcNow);

        /// <inheritdoc />
        public Task ExpireAsync(string key, TimeSpan slidingExpiration) =>
            ExpireItemAsync(key, null, ExpirationMode.Sliding, slidingExpiration);

        /// <inheritdoc />
        public Task ExpireAsync(string key, string region, TimeSpan slidingExpiration) =>
            ExpireItemAsync(key, CheckRegion(region), ExpirationMode.Sliding, slidingExpiration);

        /// <inheritdoc />
        public Task RemoveExpirationAsync(string key) =>
            ExpireItemAsync(key, null, ExpirationMode.None, TimeSpan.Zero);

        /// <inheritdoc />
        public Task RemoveExpirationAsync(string key, string region) =>
            ExpireItemAsync(key, CheckRegion(region), ExpirationMode.None, TimeSpan.Zero);

        #endregion Expire

        #region Dispose

        /// <inheritdoc />
        protected override void CleanUpManagedResources()
        {
            // Handles are disposed in layer order, then the backplane if there is one, then the
            // base class.
            foreach (var handle in _handles)
            {
                handle.Dispose();
            }

            _backplane?.Dispose();
            base.CleanUpManagedResources();
        }

        #endregion Dispose

        private static AsyncBaseCacheHandle<TCacheValue> CreateHandle(ICacheManagerConfiguration configuration, CacheHandleConfiguration handle)
        {
            // An open generic handle type is closed over the cache's value type: with TCacheValue
            // int, AsyncDictionaryCacheHandle<> becomes AsyncDictionaryCacheHandle<int>; a closed
            // type is used as it is.
            var handleType = handle.HandleType.IsGenericTypeDefinition
                ? handle.HandleType.MakeGenericType(typeof(TCacheValue))
                : handle.HandleType;

            // The handle type needs a constructor taking the manager configuration and its own
            // handle configuration.
            return (AsyncBaseCacheHandle<TCacheValue>)Activator.CreateInstance(handleType, configuration, handle);
        }

        /// <summary>
        /// The region overloads take no null region, as in the base cache; null stands for no region here.
        /// </summary>
        private static string CheckRegion(string region)
        {
            Guard.NotNullOrWhiteSpace(region, nameof(region));
            return region;
        }

        /// <summary>
        /// A null region picks the constructor without a region, matching how the region-less
        /// overloads pass null.
        /// </summary>
        private static CacheItem<TCacheValue> CreateItem(string key, string region, TCacheValue value) =>
            region == null ? new CacheItem<TCacheValue>(key, value) : new CacheItem<TCacheValue>(key, region, value);

        private static Func<string, string, TResult> IgnoreRegion<TResult>(Func<string, TResult> valueFactory)
        {
            // Guarded when the wrapper is built, so a null factory throws before any layer is
            // read.
            Guard.NotNull(valueFactory, nameof(valueFactory));
            return (key, region) => valueFactory(key);
        }

        private static Func<string, string, Task<CacheItem<TCacheValue>>> ToItemFactory(Func<string, string, Task<TCacheValue>> valueFactory)
        {
            Guard.NotNull(valueFactory, nameof(valueFactory));
            // A null value becomes a null item, which the get-or-add loop treats as failure; for a
            // value type such as int the value is never null, so this branch never fires.
            return async (key, region) =>
            {
                var value = await valueFactory(key, region).ConfigureAwait(false);
                return value == null ? null : CreateItem(key, region, value);
            };
        }

        /// <summary>
        /// result.Value is the updated cache item and its Value the stored value; any other state
        /// throws with the state's name in the message.
        /// </summary>
        private static TCacheValue GetUpdatedValue(string key, UpdateItemResult<TCacheValue> result) =>
            result.UpdateState == UpdateItemResultState.Success
                ? result.Value.Value
                : throw new InvalidOperationException($"Update of '{key}' failed: {result.UpdateState}.");

        /// <summary>
        /// Maps every state other than Success to (false, default) instead of throwing.
        /// </summary>
        private static (bool, TCacheValue) ToTryResult(UpdateItemResult<TCacheValue> result) =>
            result.UpdateState == UpdateItemResultState.Success ? (true, result.Value.Value) : (false, default);

        /// <summary>
        /// Removes from every given handle without stopping at the first hit, so no layer keeps a
        /// copy. The event handlers also call it; since it talks to the handles directly, those
        /// removals are not announced on the backplane again.
        /// </summary>
        private static async Task<bool> RemoveFromAsync(IEnumerable<AsyncBaseCacheHandle<TCacheValue>> handles, string key, string region)
        {
            var removed = false;
            foreach (var handle in handles)
            {
                // With three layers where only the second held the key, the results false, true
                // and false combine to true.
                removed |= region == null
                    ? await handle.RemoveAsync(key).ConfigureAwait(false)
                    : await handle.RemoveAsync(key, region).ConfigureAwait(false);
            }

            return removed;
        }

        /// <summary>
        /// Does nothing without a backplane; a null region picks the notice without a region.
        /// </summary>
        private Task NotifyChangeAsync(string key, string region, CacheItemChangedEventAction action) =>
            _backplane == null ? Task.CompletedTask
            : region == null ? _backplane.NotifyChangeAsync(key, action)
            : _backplane.NotifyChangeAsync(key, region, action);

        /// <summary>
        /// Reads layers in order and returns null when none has the key.
        /// </summary>
        private async Task<CacheItem<TCacheValue>> GetItemAsync(string key, string region)
        {
            CheckDisposed();
            for (var i = 0; i < _handles.Length; i++)
            {
                var item = region == null
                    ? await _handles[i].GetCacheItemAsync(key).ConfigureAwait(false)
                    : await _handles[i].GetCacheItemAsync(key, region).ConfigureAwait(false);

                if (item != null)
                {
                    // The layers before this one missed the item, so they get a copy.
                    for (var j = 0; j < i; j++)
                    {
                        // Add rather than Put, so a layer that got the key meanwhile keeps its own
                        // item. Found at index 2 of three layers, the item is added to layers 0
                        // and 1.
                        await _handles[j].AddAsync(item).ConfigureAwait(false);
                    }

                    return item;
                }
            }

            return null;
        }

        private async Task<bool> RemoveItemAsync(string key, string region)
        {
            CheckDisposed();
            // True when any layer removed the key.
            var removed = await RemoveFromAsync(_handles, key, region).ConfigureAwait(false);

            // The other caches are told even when this one had no copy, as theirs may be stale.
            if (_backplane != null)
            {
                await (region == null ? _backplane.NotifyRemoveAsync(key) : _backplane.NotifyRemoveAsync(key, region))
                    .ConfigureAwait(false);
            }

            return removed;
        }

        /// <summary>
        /// Runs only on the last layer, which gets the retry bound; a null region picks the
        /// overload without a region.
        /// </summary>
        private async Task<UpdateItemResult<TCacheValue>> UpdateItemAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            CheckDisposed();
            var result = region == null
                ? await LastHandle.UpdateAsync(key, updateValue, maxRetries).ConfigureAwait(false)
                : await LastHandle.UpdateAsync(key, region, updateValue, maxRetries).ConfigureAwait(false);

            // On success the earlier layers are emptied rather than given the new value; the next
            // get finds it only in the last layer and copies it forward. On any other state
            // nothing else changes and nothing is announced.
            if (result.UpdateState == UpdateItemResultState.Success)
            {
                // The other layers hold the old value.
                await RemoveFromAsync(_handles.Take(_handles.Length - 1), key, region).ConfigureAwait(false);

                await NotifyChangeAsync(key, region, CacheItemChangedEventAction.Update).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Same search as the try form, but a failure throws instead of returning false.
        /// </summary>
        private async Task<CacheItem<TCacheValue>> GetOrAddItemAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            var (success, item) = await TryGetOrAddItemAsync(key, region, valueFactory).ConfigureAwait(false);
            return success
                ? item
                : throw new InvalidOperationException($"Could not get nor add '{key}': the factory returned null or the retries were used up.");
        }

        private async Task<(bool, CacheItem<TCacheValue>)> TryGetOrAddItemAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            Guard.NotNull(valueFactory, nameof(valueFactory));
            // Runs at most _maxRetries + 1 times: with _maxRetries 0 there is a single get,
            // factory call and add. The bound comes from configuration, not from the caller.
            for (var tries = 0; tries <= _maxRetries; tries++)
            {
                // Each try rereads all layers, so an item another caller added meanwhile is found
                // here.
                var item = await GetItemAsync(key, region).ConfigureAwait(false);
                if (item != null)
                {
                    return (true, item);
                }

                // The factory runs once per try that misses, so under contention it can run
                // several times for one call.
                item = await valueFactory(key, region).ConfigureAwait(false);
                if (item == null)
                {
                    // A null item ends the search at once, without retrying.
                    return (false, null);
                }

                if (await AddAsync(item).ConfigureAwait(false))
                {
                    return (true, item);
                }

                // Another caller added the key first; its item is read on the next try.
            }

            // Reached only when every add lost to another caller and each following read still
            // found nothing, for instance because the item vanished again.
            return (false, null);
        }

        /// <summary>
        /// The absolute-date overloads pass the span from now until that date, which is negative
        /// for a date already past; removing the expiration passes ExpirationMode.None with a zero
        /// span.
        /// </summary>
        private async Task ExpireItemAsync(string key, string region, ExpirationMode mode, TimeSpan timeout)
        {
            // The read also copies the item into the earlier layers; a missing key makes the call
            // do nothing.
            var item = await GetItemAsync(key, region).ConfigureAwait(false);
            if (item != null)
            {
                // The copy with its new expiration is written back with PutAsync.
                await PutAsync(item.WithExpiration(mode, timeout, false)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A handle removed an item by itself, say on expiry: the other layers drop their copy.
        /// </summary>
        private Task OnCacheSpecificRemoveAsync(object sender, CacheItemRemovedEventArgs e) =>
            RemoveFromAsync(_handles.Where(handle => handle != sender), e.Key, e.Region);

        /// <summary>
        /// Another cache changed or removed the item, so the copy here is stale.
        /// </summary>
        private Task OnBackplaneItemAsync(object sender, CacheItemEventArgs e) =>
            RemoveFromAsync(LocalHandles, e.Key, e.Region);

        /// <summary>
        /// Only non-distributed layers are cleared, as the other cache changes a distributed store
        /// itself.
        /// </summary>
        private async Task OnBackplaneClearedAsync(object sender, EventArgs e)
        {
            foreach (var handle in LocalHandles)
            {
                await handle.ClearAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like a full clear from the backplane, limited to the reported region of the
        /// non-distributed layers.
        /// </summary>
        private async Task OnBackplaneClearedRegionAsync(object sender, RegionEventArgs e)
        {
            foreach (var handle in LocalHandles)
            {
                await handle.ClearRegionAsync(e.Region).ConfigureAwait(false);
            }
        }
    }
}
