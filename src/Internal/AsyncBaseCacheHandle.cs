using System;
using System.Threading.Tasks;
using CacheManager.Core.AsyncLock;
using CacheManager.Core.Logging;
using CacheManager.Core.Utility;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// Base for cache handles. It resolves expiration defaults before store-specific add and put,
    /// serializes updates on one lock, and runs initialization once.
    /// </summary>
    public abstract class AsyncBaseCacheHandle<TCacheValue> : AsyncBaseCache<TCacheValue>
    {
        /// <summary>
        /// The lock for the initialize phase.
        /// </summary>
        private readonly ReentrantAsyncLock _initializeLock = new ReentrantAsyncLock();

        /// <summary>
        /// The reentrant lock used for the update methods. No need to have multiple locks out there.
        /// </summary>
        private readonly ReentrantAsyncLock _updateLock = new ReentrantAsyncLock();

        /// <summary>
        /// The flag indicating if that cache handle has been initialized
        /// </summary>
        private object _initialized;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncBaseCacheHandle{TCacheValue}"/> class.
        /// </summary>
        /// <param name="managerConfiguration"></param>
        /// <param name="configuration"></param>
        protected AsyncBaseCacheHandle(
            ICacheManagerConfiguration managerConfiguration,
            CacheHandleConfiguration configuration)
        {
            Guard.NotNull(configuration, nameof(configuration));
            Guard.NotNull(managerConfiguration, nameof(managerConfiguration));
            // The handle name is passed to CacheStats and written to debug log messages.
            Guard.NotNullOrWhiteSpace(configuration.Name, nameof(configuration.Name));

            Configuration = configuration;
            // Stats is created here and disposed in CleanUpManagedResources.
            Stats = new CacheStats<TCacheValue>(managerConfiguration.Name, Configuration.Name, Configuration.EnableStatistics, Configuration.EnablePerformanceCounters);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="AsyncBaseCacheHandle{TCacheValue}" /> class.
        /// </summary>
        ~AsyncBaseCacheHandle()
        {
            // C# runs this finalizer and then the base finalizer, so Dispose(false) is called
            // twice. The Disposed guard makes the second call do nothing.
            Dispose(false);
        }

        /// <summary>
        /// Indicates whether this instance of cache handle was initialized or not.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // CompareExchange with a null comparand reads the field atomically. On the first
                // read it stores a boxed false but returns the old null, which maps to false.
                var value = System.Threading.Interlocked.CompareExchange(ref _initialized, false, null);
                return value != null && (bool)value;
            }

            // The bool is boxed and published atomically, so readers see either the old or the new
            // value.
            private set => System.Threading.Interlocked.Exchange(ref _initialized, value);
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>The task with the resulting cache handle</returns>
        public async Task<AsyncBaseCacheHandle<TCacheValue>> InitializeAsync()
        {
            // Concurrent callers wait on the lock, so InternalInitializeAsync runs only once. If
            // it throws, IsInitialized stays false and the next call tries again.
            await using ((await _initializeLock.LockAsync()).ConfigureAwait(false))
            {
                if (!IsInitialized)
                {
                    await InternalInitializeAsync().ConfigureAwait(false);
                    IsInitialized = true;
                }

                return this;
            }
        }

        /// <summary>
        /// The initialize method being implemented by derived cache handles. The handle itself should use a
        /// lock object, but should not be exposed to the public.
        /// </summary>
        protected abstract Task InternalInitializeAsync();

        /// <summary>
        /// Gets the number of items the cache handle currently maintains.
        /// </summary>
        /// <returns>The number of items.</returns>
        public abstract Task<int> GetCountAsync();

        /// <summary>
        /// Handles that share state across processes override this to return true.
        /// </summary>
        public virtual bool IsDistributedCache => false;

        internal event AsyncEventHandler<CacheItemRemovedEventArgs> OnCacheSpecificRemoveAsync;

        public CacheHandleConfiguration Configuration { get; }

        public virtual CacheStats<TCacheValue> Stats { get; }

        /// <summary>
        /// Updates the value of the given key. If key does not exist it will return a failed result.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="updateValue">The function to get new updated cache item.</param>
        /// <param name="maxRetries">The maximum number of retries if update fails due to concurrency or network issues</param>
        /// <returns>An update result object containing the result and new value.</returns>
        public virtual async Task<UpdateItemResult<TCacheValue>> UpdateAsync(
            string key,
            Func<TCacheValue, Task<TCacheValue>> updateValue,
            int maxRetries)
        {
            Guard.NotNull(updateValue, nameof(updateValue));
            // The disposal check runs before the lock is taken, so a disposed handle fails fast.
            CheckDisposed();

            // lock here seems to be redundent but could save calls to cache which at least assures consistency
            // on application level - which the _updateLock in the base property level does not.
            await using ((await _updateLock.LockAsync()).ConfigureAwait(false))
            {
                // A missing item returns ItemDidNotExist without ever calling updateValue.
                var original = await GetCacheItemAsync(key).ConfigureAwait(false);

                if (original == null)
                {
                    return UpdateItemResult.ForItemDidNotExist<TCacheValue>();
                }

                // The factory runs while _updateLock is held. Every other UpdateAsync on this
                // handle waits until it completes.
                var val = await updateValue(original.Value).ConfigureAwait(false);

                // A null result leaves the stored item untouched.
                if (val == null)
                {
                    return UpdateItemResult.ForFactoryReturnedNull<TCacheValue>();
                }

                var newItem = original.WithValue(val);
                newItem.LastAccessedUtc = DateTime.UtcNow;

                // PutAsync goes through PutInternalAsync, which checks disposal again and
                // re-resolves expiration for the new item.
                await PutAsync(newItem).ConfigureAwait(false);
                return UpdateItemResult.ForSuccess(newItem);
            }
        }

        /// <summary>
        /// Updates the value of the given key. If key does not exist it will return a failed result.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="region">The region of the cache item.</param>
        /// <param name="updateValue">The function to get new updated cache item.</param>
        /// <param name="maxRetries">The maximum number of retries if update fails due to concurrency or network issues.</param>
        /// <returns>An update result object containing the result and new value.</returns>
        public virtual async Task<UpdateItemResult<TCacheValue>> UpdateAsync(
            string key,
            string region,
            Func<TCacheValue, Task<TCacheValue>> updateValue,
            int maxRetries)
        {
            Guard.NotNull(updateValue, nameof(updateValue));
            CheckDisposed();

            // lock here seems to be redundent but could save calls to cache which at least assures consistency
            // on application level - which the _updateLock in the base property level does not.
            await using ((await _updateLock.LockAsync()).ConfigureAwait(false))
            {
                var original = await GetCacheItemAsync(key, region).ConfigureAwait(false);

                if (original == null)
                {
                    return UpdateItemResult.ForItemDidNotExist<TCacheValue>();
                }

                var val = await updateValue(original.Value).ConfigureAwait(false);

                if (val == null)
                {
                    return UpdateItemResult.ForFactoryReturnedNull<TCacheValue>();
                }

                var newItem = original.WithValue(val);
                newItem.LastAccessedUtc = DateTime.UtcNow;

                await PutAsync(newItem).ConfigureAwait(false);
                return UpdateItemResult.ForSuccess(newItem);
            }
        }

        #region Add/Put (internal)

        /// <summary>
        /// Adds a value to the cache.
        /// </summary>
        /// <param name="item">The <c>CacheItem</c> to be added to the cache.</param>
        /// <returns>
        /// <c>true</c> if the key was not already added to the cache, <c>false</c> otherwise.
        /// </returns>
        protected internal override async Task<bool> AddInternalAsync(CacheItem<TCacheValue> item)
        {
            CheckDisposed();

            // Expiration is resolved before the store-specific method runs. That method therefore
            // always gets None with zero, or a mode with a non-zero timeout.
            item = GetItemExpiration(item);

            return await AddInternalPreparedAsync(item).ConfigureAwait(false);
        }

        protected abstract Task<bool> AddInternalPreparedAsync(CacheItem<TCacheValue> item);

        protected internal override async Task PutInternalAsync(CacheItem<TCacheValue> item)
        {
            CheckDisposed();

            item = GetItemExpiration(item);

            await PutInternalPreparedAsync(item).ConfigureAwait(false);
        }

        protected abstract Task PutInternalPreparedAsync(CacheItem<TCacheValue> item);

        #endregion Add/Put (internal)

        protected async Task TriggerCacheSpecificRemoveAsync(
            string key,
            string region,
            CacheItemRemovedReason reason,
            object value)
        {
            // The key is required, but the region may be null for items without a region.
            Guard.NotNullOrWhiteSpace(key, nameof(key));

            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug(
                    "'{0}' triggered remove '{1}:{2}' because '{3}'.",
                    Configuration.Name,
                    region,
                    key,
                    reason);
            }

            // With no subscribers, the removal is only logged.
            if (OnCacheSpecificRemoveAsync != null)
            {
                await OnCacheSpecificRemoveAsync.InvokeAllAsync(this, new CacheItemRemovedEventArgs(key, region, reason, value)).ConfigureAwait(false);
            }
        }

        #region Dispose

        /// <summary>
        /// Cleanup managed resources.
        /// </summary>
        protected override void CleanUpManagedResources()
        {
            try
            {
                // finally ensures the base cleanup runs even if disposing Stats throws.
                Stats.Dispose();
            }
            finally
            {
                base.CleanUpManagedResources();
            }
        }

        #endregion Dispose

        #region Get/Set

        /// <summary>
        /// Gets the item expiration for the specified <c>item</c> by overwriting the expiration values in the item
        /// with the default values when the expiration is not manually set for the item.
        /// </summary>
        /// <param name="item">The item that is being inserted or updated.</param>
        /// <returns>The new item based on the real input item that has been changed based on the mode and timout
        /// values.</returns>
        protected virtual CacheItem<TCacheValue> GetItemExpiration(CacheItem<TCacheValue> item)
        {
            Guard.NotNull(item, nameof(item));

            // If neither the item nor the configuration sets a mode, these starting values end up
            // as None with a zero timeout.
            var mode = ExpirationMode.Default;
            TimeSpan timeout = TimeSpan.Zero;

            // Set to default that the mode and timeout hasn't been changed in the given item and should therefore
            // use the expiration defaults defined in the cache configuration object.
            bool useDefaults = item.ExpirationMode == ExpirationMode.Default || item.UsesExpirationDefaults;
            // The item's own mode and timeout win only when it sets a non-default mode and is not
            // flagged as using defaults.
            if (!useDefaults)
            {
                mode = item.ExpirationMode;
                timeout = item.ExpirationTimeout;
            }
            else if (Configuration.ExpirationMode != ExpirationMode.Default)
            {
                // Configuration defaults apply only when the configuration itself sets a mode.
                // Otherwise the mode stays Default and is normalized below.
                mode = Configuration.ExpirationMode;
                timeout = Configuration.ExpirationTimeout;
            }

            // Default and None both become None with a zero timeout, discarding any timeout the
            // item carried.
            if (mode == ExpirationMode.Default || mode == ExpirationMode.None)
            {
                mode = ExpirationMode.None;
                timeout = TimeSpan.Zero;
            }
            else if (timeout == TimeSpan.Zero)
            {
                // For example, a sliding or absolute mode with TimeSpan.Zero throws here, before
                // anything is stored.
                throw new InvalidOperationException("Expiration mode is defined without timeout.");
            }

            // useDefaults is kept on the returned item. An item that took the configuration
            // defaults takes them again when re-put, for example by UpdateAsync.
            return item.WithExpiration(mode, timeout, useDefaults);
        }

        #endregion Get/Set
    }
}
