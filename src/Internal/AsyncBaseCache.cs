using System;
using System.Globalization;
using System.Threading.Tasks;
using CacheManager.Core.Logging;
using CacheManager.Core.Utility;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// Class AsyncBaseCache.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    /// <seealso cref="IAsyncCache{TCacheValue}" />
    public abstract class AsyncBaseCache<TCacheValue> : IAsyncCache<TCacheValue>, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncBaseCache{TCacheValue}" /> class.
        /// </summary>
        protected internal AsyncBaseCache()
        {
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="AsyncBaseCache{TCacheValue}" /> class.
        /// </summary>
        ~AsyncBaseCache()
        {
            // The finalizer passes false, so only CleanUpNativeResources can run. Managed objects
            // it references may already have been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        protected abstract ILogger Logger { get; }

        #region IAsyncDisposable

        /// <summary>
        /// By default this completes synchronously with nothing to release. Async cleanup in
        /// overrides runs before the synchronous Dispose(true) that follows.
        /// </summary>
        protected virtual ValueTask DisposeAsyncCore()
        {
            return new ValueTask();
        }

        public async ValueTask DisposeAsync()
        {
            // This path calls Dispose(true) after the async core, so CleanUpManagedResources runs
            // here as it does through Dispose.
            await DisposeAsyncCore().ConfigureAwait(false);

            Dispose(true);
            // Suppressing finalization stops the finalizer from calling Dispose(false) later. The
            // Disposed guard would turn that second call into a no-op anyway.
            GC.SuppressFinalize(this);
        }

        #endregion IAsyncDisposable

        #region Dispose

        /// <summary>
        /// Disposed becomes true only after both cleanup steps have returned.
        /// </summary>
        protected bool Disposed { get; set; }

        /// <summary>
        /// Disposing is true only while Dispose(bool) is executing.
        /// </summary>
        protected bool Disposing { get; set; }

        #endregion Dispose

        #region Add/Put (abstract)

        /// <summary>
        /// Adds the given key value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="key">The key of the value to get.</param>
        /// <param name="value">The value to be added.</param>
        /// <returns>If the cache doesn't already exist.</returns>
        public virtual async Task<bool> AddAsync(string key, TCacheValue value)
        {
            // This overload creates an item without a region. Key and value checks happen when the
            // CacheItem is constructed.
            var item = new CacheItem<TCacheValue>(key, value);
            return await AddAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds the given key value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="key">The key of the value to get.</param>
        /// <param name="region">The region.</param>
        /// <param name="value">The value to be added.</param>
        /// <returns>If the cache doesn't already exist.</returns>
        public virtual async Task<bool> AddAsync(string key, string region, TCacheValue value)
        {
            var item = new CacheItem<TCacheValue>(key, region, value);
            return await AddAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds a value to the cache.
        /// </summary>
        /// <param name="item">The <c>CacheItem</c> to be added to the cache.</param>
        /// <returns>
        /// <c>true</c> if the key was not already added to the cache, <c>false</c> otherwise.
        /// </returns>
        public virtual async Task<bool> AddAsync(CacheItem<TCacheValue> item)
        {
            // Checking here means AddInternalAsync never receives a null item.
            Guard.NotNull(item, nameof(item));

            return await AddInternalAsync(item).ConfigureAwait(false);
        }

        #endregion Add/Put (abstract)

        #region Dispose

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        /// resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Dispose

        #region Get

        /// <summary>
        /// Gets a value from the cache.
        /// </summary>
        /// <param name="key">The key being used to identify the item within the cache.</param>
        /// <returns>The cache value.</returns>
        public virtual async Task<TCacheValue> GetAsync(string key)
        {
            // GetCacheItemAsync throws for a null, empty or whitespace key. String Equals is
            // ordinal and case-sensitive, so an item returned under a differently cased key counts
            // as a miss.
            var item = await GetCacheItemAsync(key).ConfigureAwait(false);
            if (item != null && item.Key.Equals(key))
            {
                return item.Value;
            }

            // A miss returns null for reference types and zero for value types, so it cannot be
            // told apart from a stored default value.
            return default;
        }

        /// <summary>
        /// Gets a value from the cache.
        /// </summary>
        /// <param name="key">The key being used to identify the item within the cache.</param>
        /// <param name="region">The region.</param>
        /// <returns>
        /// The cache value.
        /// </returns>
        public virtual async Task<TCacheValue> GetAsync(string key, string region)
        {
            var item = await GetCacheItemAsync(key, region).ConfigureAwait(false);
            // An item without a region never matches this overload, even if its key matches.
            if (item != null && item.Key.Equals(key) && item.Region != null && item.Region.Equals(region))
            {
                return item.Value;
            }

            return default;
        }

        public virtual async Task<TOut> GetAsync<TOut>(string key)
        {
            // On a miss, GetCasted receives null and returns default(TOut).
            return GetCasted<TOut>(await GetAsync(key).ConfigureAwait(false));
        }

        public virtual async Task<TOut> GetAsync<TOut>(string key, string region)
        {
            return GetCasted<TOut>(await GetAsync(key, region).ConfigureAwait(false));
        }

        public virtual async Task<CacheItem<TCacheValue>> GetCacheItemAsync(string key)
        {
            Guard.NotNullOrWhiteSpace(key, nameof(key));

            return await GetCacheItemInternalAsync(key).ConfigureAwait(false);
        }

        public virtual async Task<CacheItem<TCacheValue>> GetCacheItemAsync(string key, string region)
        {
            Guard.NotNullOrWhiteSpace(key, nameof(key));
            // The region is mandatory here. Items without a region go through the key-only
            // overload.
            Guard.NotNullOrWhiteSpace(region, nameof(region));

            return await GetCacheItemInternalAsync(key, region).ConfigureAwait(false);
        }

        #endregion Get

        #region Put

        public virtual async Task PutAsync(string key, TCacheValue value)
        {
            var item = new CacheItem<TCacheValue>(key, value);
            await PutAsync(item).ConfigureAwait(false);
        }

        public virtual async Task PutAsync(string key, string region, TCacheValue value)
        {
            var item = new CacheItem<TCacheValue>(key, region, value);
            await PutAsync(item).ConfigureAwait(false);
        }

        public virtual async Task PutAsync(CacheItem<TCacheValue> item)
        {
            Guard.NotNull(item, nameof(item));

            await PutInternalAsync(item).ConfigureAwait(false);
        }

        #endregion Put

        #region RemoveAsync

        public virtual async Task<bool> RemoveAsync(string key)
        {
            // A blank key throws before the store is reached.
            Guard.NotNullOrWhiteSpace(key, nameof(key));

            return await RemoveInternalAsync(key).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the specified key.
        /// </summary>
        /// <param name="key">The key of the value to remove.</param>
        /// <param name="region">The region.</param>
        /// <returns>
        /// <c>True</c> if the remove call was successfull.
        /// </returns>
        public virtual async Task<bool> RemoveAsync(string key, string region)
        {
            Guard.NotNullOrWhiteSpace(key, nameof(key));
            Guard.NotNullOrWhiteSpace(region, nameof(region));

            return await RemoveInternalAsync(key, region).ConfigureAwait(false);
        }

        #endregion RemoveAsync

        #region Clear Region

        public abstract Task ClearRegionAsync(string region);

        protected virtual void CleanUpManagedResources()
        {
        }

        /// <summary>
        /// Cleanups the native resources (this is after <c>Dispose(true)</c> and before <c>Dispose(false)</c>
        /// is called).
        /// </summary>
        protected virtual void CleanUpNativeResources()
        {
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposeManaged">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only
        /// unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposeManaged)
        {
            // Disposing is raised even on a repeated call, which then skips all cleanup and lowers
            // it again.
            Disposing = true;

            // This guard turns every call after the first successful one into a no-op. That covers
            // Dispose, DisposeAsync and the finalizer.
            if (!Disposed)
            {
                // Managed cleanup runs only when called from Dispose() or DisposeAsync(), never from
                // the finalizer.
                if (disposeManaged)
                {
                    CleanUpManagedResources();
                }
                CleanUpNativeResources();
                // This is set after both cleanups. If either throws, Disposed stays false and a
                // later call runs cleanup again.
                Disposed = true;
            }

            Disposing = false;
        }

        /// <summary>
        /// Determines whether this instance can perform operation or not.
        /// </summary>
        protected void CheckDisposed()
        {
            if (Disposed)
            {
                // The message carries the concrete derived type name, not this base class name.
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Gets the casted.
        /// </summary>
        /// <typeparam name="TOut">The type of the out.</typeparam>
        /// <param name="value">The value.</param>
        /// <returns>
        /// Returns the value casted or value.
        /// </returns>
        protected static TOut GetCasted<TOut>(object value)
        {
            // Null returns default(TOut) without calling ChangeType.
            if (value == null)
            {
                return default;
            }

            try
            {
                // The invariant culture makes string/number conversion independent of the thread
                // culture. For example, "1.5" becomes 1.5 as a double even where the local decimal
                // separator is a comma.
                var castedValue = Convert.ChangeType(value, typeof(TOut), CultureInfo.InvariantCulture);
                return castedValue == null
                    ? (TOut)value
                    : (TOut)castedValue;
            }
            catch
            {
                // When conversion throws, a direct cast is tried instead. That cast throws
                // InvalidCastException if the runtime type is not TOut.
                return (TOut)value;
            }
        }

        #endregion Clear Region

        #region Clear

        public abstract Task ClearAsync();

        #endregion Clear

        #region Exists

        public abstract Task<bool> ExistsAsync(string key);

        public abstract Task<bool> ExistsAsync(string key, string region);

        #endregion Exists

        #region Add/Put (internal)

        /// <summary>
        /// Adds a value to the cache.
        /// </summary>
        /// <param name="item">The <c>CacheItem</c> to be added to the cache.</param>
        /// <returns>
        /// <c>true</c> if the key was not already added to the cache, <c>false</c> otherwise.
        /// </returns>
        protected internal abstract Task<bool> AddInternalAsync(CacheItem<TCacheValue> item);

        protected internal abstract Task PutInternalAsync(CacheItem<TCacheValue> item);

        #endregion Add/Put (internal)

        #region Get (internal)

        /// <summary>
        /// Get a <c>CacheItem</c>.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>A <c>CacheItem</c> with the values you're seeking.</returns>
        protected abstract Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key);

        /// <summary>
        /// Gets the cache item internal.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region name</param>
        protected abstract Task<CacheItem<TCacheValue>> GetCacheItemInternalAsync(string key, string region);

        #endregion Get (internal)

        #region Remove (internal)

        protected abstract Task<bool> RemoveInternalAsync(string key);

        protected abstract Task<bool> RemoveInternalAsync(string key, string region);

        #endregion Remove (internal)
    }
}
