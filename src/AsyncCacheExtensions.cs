namespace CacheManager.Core
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides extensions to the <see cref="IAsyncCache{TCacheValue}"/>.
    /// </summary>
    public static class AsyncCacheExtensions
    {
        /// <summary>
        /// Safely performs an action against the given async cache. If the cache is an
        /// <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been initialized.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="action">The action to perform against the cache.</param>
        /// <returns>A task representing the completion of the action.</returns>
        public static async Task SafeDoActionAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, Func<IAsyncCache<TCacheValue>, Task> action)
        {
            // A cache that is not an IAsyncCacheManager has no initialization step here, so the
            // cast yields null and the action runs directly against the cache as given.
            var manager = asyncCache as IAsyncCacheManager<TCacheValue>;
            // Initialization runs only when IsInitialized is still false, so an already
            // initialized manager is never initialized a second time by this helper.
            if (manager != null && !manager.IsInitialized)
            {
                // Initialization is awaited before the action starts, so the action never runs
                // against a manager that is still initializing. ConfigureAwait(false) lets the
                // continuation run without the caller's synchronization context.
                await manager.InitializeAsync().ConfigureAwait(false);
            }

            // The action receives the original cache reference rather than the cast manager, so it
            // sees exactly what the caller passed, whether or not that is a manager.
            await action(asyncCache).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely performs an action against the given async cache. If the cache is an
        /// <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been initialized.
        /// </summary>
        /// <typeparam name="TResult">The return type of the func.</typeparam>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="func">The func to perform against the cache.</param>
        /// <returns>A task representing the completion of func.</returns>
        public static async Task<TResult> SafeDoFuncAsync<TResult, TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, Func<IAsyncCache<TCacheValue>, Task<TResult>> func)
        {
            // This mirrors SafeDoActionAsync, but the action returns a value. A cache that is not
            // an IAsyncCacheManager skips initialization because the cast yields null.
            var manager = asyncCache as IAsyncCacheManager<TCacheValue>;
            // Initialization is only attempted while IsInitialized reports false. Once a manager
            // is initialized, every later call goes straight to the func.
            if (manager != null && !manager.IsInitialized)
            {
                // The func must not start before initialization completes, so this await has to
                // stay ahead of the func call.
                await manager.InitializeAsync().ConfigureAwait(false);
            }

            // The func's result is passed through unchanged, so the Add, Exists, Get and Remove
            // wrappers return exactly what the underlying cache reports.
            return await func(asyncCache).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely adds a value to a cache region. If the cache is an
        /// <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been initialized.
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.AddAsync(string, TCacheValue)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key of the cache item.</param>
        /// <param name="value">A value to add to the cache.</param>
        /// <returns>True when the given value has been added; false if it already exists.</returns>
        public static async Task<bool> SafeAddAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, TCacheValue value)
        {
            // The result is the cache's own AddAsync answer: true when the value was added, false
            // when the key already exists.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.AddAsync(key, value).ConfigureAwait(false))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Safely adds a value to the given region. If the cache is an
        /// <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been initialized.
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.AddAsync(string, string, TCacheValue)"/> for
        /// more information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The cache key to store the value under.</param>
        /// <param name="value">A value to add to the cache.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>True when the given value has been added; false if it already exists in the given region.
        /// </returns>
        public static async Task<bool> SafeAddAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, TCacheValue value, string region)
        {
            // The wrapper takes (key, value, region) while the cache call takes (key, region,
            // value). Region and value must stay in this order here; both can be strings when
            // TCacheValue is string, so the compiler would not catch a swap.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.AddAsync(key, region, value).ConfigureAwait(false))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Safely add <see cref="CacheManager.CacheItem"/> value to cache.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.AddAsync(CacheItem{TCacheValue})"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="item">A instance of <see cref="CacheManager.CacheItem"/> to add.</param>
        /// <returns>
        /// True when the given value has been added; false if it already exists.
        /// </returns>
        public static async Task<bool> SafeAddAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, CacheItem<TCacheValue> item)
        {
            // The whole CacheItem is passed through as is, so its key, region and other settings
            // come from the item and not from this wrapper.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.AddAsync(item).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely clears the cache. If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it
        /// ensures the cache has been initialized.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <returns>A task indicating completion.</returns>
        public static async Task SafeClearAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache)
        {
            // ClearAsync returns no value, so this goes through SafeDoActionAsync rather than
            // SafeDoFuncAsync. The clear only starts after any pending initialization has
            // finished.
            await SafeDoActionAsync(asyncCache, async ac => await ac.ClearAsync()
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely clears the given cache region. If the cache is an
        /// <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been initialized.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>A task indicating completion.</returns>
        public static async Task SafeClearRegionAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string region)
        {
            // The type argument is written out explicitly here. Otherwise this behaves the same as
            // SafeClearAsync, only limited to the given region.
            await SafeDoActionAsync<TCacheValue>(asyncCache, async ac => await ac.ClearRegionAsync(region)
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely check item exist in cache.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.ExistsAsync(string)"/> for more information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <returns>
        /// True if the cache item exists, otherwise False
        /// </returns>
        public static async Task<bool> SafeExistsAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key)
        {
            // The answer comes from the cache's ExistsAsync for the key alone, and it is only read
            // once initialization has completed.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.ExistsAsync(key).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely check item exist in specific region inside the cache.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.ExistsAsync(string, string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>
        /// True if the cache item exists, otherwise False
        /// </returns>
        public static async Task<bool> SafeExistsAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, string region)
        {
            // The region is passed second, matching the ExistsAsync(key, region) overload. If the
            // two strings were swapped, the lookup would go to a different key and region.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.ExistsAsync(key, region).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely get cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetAsync(string)"/> for more information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<TCacheValue> SafeGetAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key)
        {
            // Whatever GetAsync returns for a missing key is passed through unchanged; this
            // wrapper adds no default of its own.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetAsync(key).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely get cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetAsync(string, string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<TCacheValue> SafeGetAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, string region)
        {
            // Key comes first and region second, matching GetAsync(key, region).
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetAsync(key, region).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely get cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetAsync{TOut}(string)"/> for more information.</remarks>
        /// <typeparam name="TOut">The type of the returned value.</typeparam>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<TOut> SafeGetAsync<TOut, TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key)
        {
            // TOut is forwarded to GetAsync<TOut>, so any conversion from TCacheValue to TOut
            // happens in the cache's own GetAsync and not in this wrapper.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetAsync<TOut>(key).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely get cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetAsync{TOut}(string, string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TOut">The type of the returned value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<TOut> SafeGetAsync<TOut, TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, string region)
        {
            // Region overload of the typed get. TOut and the key and region order are forwarded
            // exactly as given.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetAsync<TOut>(key, region).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely gets the cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetCacheItemAsync(string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<CacheItem<TCacheValue>> SafeGetCacheItemAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key)
        {
            // This returns the whole CacheItem rather than just its value, so the caller also gets
            // the item's other properties.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetCacheItemAsync(key)
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely gets the cache item.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.GetCacheItemAsync(string, string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>
        /// The <c>CacheItem</c> being identified by the key
        /// </returns>
        public static async Task<CacheItem<TCacheValue>> SafeGetCacheItemAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, string region)
        {
            // Region overload of GetCacheItemAsync, with key first and region second.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.GetCacheItemAsync(key, region)
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely add item to cache. Overwrite any existing <c>CacheItem</c>.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.PutAsync(string, TCacheValue)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="value">The <c>CacheItem</c> to be added to the cache.</param>
        /// <returns>A task representing the completion of the put operation.</returns>
        public static async Task SafePutAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, TCacheValue value)
        {
            // PutAsync returns no value, so the action form is used here. The put only runs after
            // any pending initialization has finished.
            await asyncCache.SafeDoActionAsync(async ac => await ac.PutAsync(key, value)
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely add item to cache. Overwrite any existing <c>CacheItem</c>.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.PutAsync(string, string, TCacheValue)"/> for
        /// more information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="value">The <c>CacheItem</c> to be added to the cache.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>A task representing the completion of the put operation.</returns>
        public static async Task SafePutAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, TCacheValue value, string region)
        {
            // As with SafeAddAsync, the wrapper's (key, value, region) is reordered to the cache's
            // (key, region, value).
            await asyncCache.SafeDoActionAsync(async ac => await ac.PutAsync(key, region, value).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely add item to cache. Overwrite any existing <c>CacheItem</c>.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.PutAsync(CacheItem{TCacheValue})"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="item">The <c>CacheItem</c> to be added to the cache.</param>
        /// <returns>A task representing the completion of the put operation.</returns>
        public static async Task SafePutAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, CacheItem<TCacheValue> item)
        {
            // The item is forwarded unchanged, so its own key and region decide where it is
            // stored.
            await asyncCache.SafeDoActionAsync(async ac => await ac.PutAsync(item).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely remove item from cache.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.RemoveAsync(string)"/> for more information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <returns>
        /// True if the item was found and removed
        /// </returns>
        public static async Task<bool> SafeRemoveAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key)
        {
            // The bool from RemoveAsync is returned as is: true only when the cache reports that
            // it found and removed the item.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.RemoveAsync(key).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Safely remove item from specific region inside the cache.
        /// <para>
        /// If the cache is an <see cref="IAsyncCacheManager{TCacheValue}"/>, it ensures the cache has been
        /// initialized.
        /// </para>
        /// </summary>
        /// <remarks>Please see <see cref="IAsyncCache{TCacheValue}.RemoveAsync(string, string)"/> for more
        /// information.</remarks>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="asyncCache">The cache.</param>
        /// <param name="key">The key being used to identify the item.</param>
        /// <param name="region">The cache region.</param>
        /// <returns>
        /// True if the item was found and removed
        /// </returns>
        public static async Task<bool> SafeRemoveAsync<TCacheValue>(this IAsyncCache<TCacheValue> asyncCache, string key, string region)
        {
            // Region overload of remove, with key first and region second.
            return await asyncCache.SafeDoFuncAsync(async ac => await ac.RemoveAsync(key, region).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }
}
