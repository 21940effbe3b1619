/*
 * Extension methods on IAsyncCacheManager<TCacheValue> that make sure the manager is initialized
 * before a cache operation runs. SafeDoActionAsync and SafeDoFuncAsync check IsInitialized, await
 * InitializeAsync when it is false, and then run the given delegate against the same manager.
 * Every other method wraps exactly one manager call (add-or-update, get-or-add, try-get-or-add,
 * update, try-update, expire or remove expiration) in one of those two helpers and passes its own
 * arguments through unchanged. The class keeps no state of its own, and the only order it enforces
 * is initialize first, then operate.
 */
using System;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// Static class, so these methods apply to any IAsyncCacheManager&lt;TCacheValue&gt; instance.
    /// Each call checks initialization again instead of remembering an earlier check, because the
    /// class has no fields.
    /// </summary>
    public static class AsyncCacheManagerExtensions
    {
        /// <summary>
        /// Core helper for operations that return nothing. The delegate receives the same manager
        /// instance the extension was called on. If InitializeAsync throws, the exception reaches
        /// the caller and the action never runs.
        /// </summary>
        public static async Task SafeDoActionAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, Func<IAsyncCacheManager<TCacheValue>, Task> action)
        {
            // The check and the initialization are two separate steps and nothing here serializes
            // callers. Two concurrent calls that both read false will each await InitializeAsync.
            if (!asyncCacheManager.IsInitialized)
            {
                // ConfigureAwait(false) lets the continuation resume without the captured
                // synchronization context. Every await in this class does the same, so none of
                // these wrappers needs the caller's context.
                await asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            }
            // Runs only after initialization has finished or was already done. Exceptions thrown
            // by the action come back to the caller through the returned task.
            await action(asyncCacheManager).ConfigureAwait(false);
        }

        /// <summary>
        /// Same initialize-then-run sequence as SafeDoActionAsync, but the delegate's result is
        /// awaited and returned. This is the helper that every value-returning wrapper below goes
        /// through.
        /// </summary>
        public static async Task<TResult> SafeDoFuncAsync<TResult, TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, Func<IAsyncCacheManager<TCacheValue>, Task<TResult>> func)
        {
            if (!asyncCacheManager.IsInitialized)
            {
                await asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            }
            // Whatever the delegate's task produces is returned as is, including default values or
            // tuples, with no checks or conversion.
            return await func(asyncCacheManager).ConfigureAwait(false);
        }

        #region AddOrUpdate

        /// <summary>
        /// Wraps the key-only AddOrUpdateAsync. addValue and the async updateValue delegate are
        /// handed to the manager untouched. The lambda's own async and await add one more layer,
        /// but the manager's task result is returned unchanged.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(key, addValue, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the key-only overload, with region forwarded as the second argument to the
        /// region-aware AddOrUpdateAsync overload.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(key, region, addValue, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// maxRetries is forwarded unchanged and is not validated here. Zero or negative values go
        /// to AddOrUpdateAsync as given.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(key, addValue, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Combines the region and maxRetries forms. The arguments reach AddOrUpdateAsync in the
        /// order key, region, addValue, updateValue, maxRetries.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(key, region, addValue, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a whole CacheItem&lt;TCacheValue&gt; instead of a separate key and value. The item
        /// is passed through without being inspected, so any key or region it carries comes from
        /// the item itself.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(addItem, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// CacheItem form with maxRetries. Both are forwarded unchanged to AddOrUpdateAsync.
        /// </summary>
        public static async Task<TCacheValue> SafeAddOrUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.AddOrUpdateAsync(addItem, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        #endregion AddOrUpdate

        #region GetOrAdd

        /// <summary>
        /// GetOrAdd with a ready value instead of a factory. The value is evaluated by the caller
        /// before this method runs, whether or not the manager ends up using it.
        /// </summary>
        public static async Task<TCacheValue> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, TCacheValue value)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, value).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware form of the plain-value GetOrAdd. The arguments are forwarded as key,
        /// region, value.
        /// </summary>
        public static async Task<TCacheValue> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, TCacheValue value)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, region, value).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Factory form. valueFactory receives a string and returns a task, and this wrapper never
        /// calls it itself; it only hands it to GetOrAddAsync.
        /// </summary>
        public static async Task<TCacheValue> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<string, Task<TCacheValue>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware factory form. The factory takes two strings, matching the key-and-region
        /// overload it is passed to.
        /// </summary>
        public static async Task<TCacheValue> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<string, string, Task<TCacheValue>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, region, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Differs from the overload above only in that the factory yields a
        /// CacheItem&lt;TCacheValue&gt;, so the result type is CacheItem&lt;TCacheValue&gt; rather
        /// than TCacheValue. The compiler picks between them by the factory's return type.
        /// </summary>
        public static async Task<CacheItem<TCacheValue>> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware version of the CacheItem factory form. It returns whatever
        /// CacheItem&lt;TCacheValue&gt; GetOrAddAsync produces.
        /// </summary>
        public static async Task<CacheItem<TCacheValue>> SafeGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.GetOrAddAsync(key, region, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        #endregion GetOrAdd

        #region TryGetOrAdd

        /// <summary>
        /// Returns the (bool, TCacheValue) tuple from TryGetOrAddAsync without reading either part.
        /// The caller has to interpret the bool, because this wrapper adds no fallback of its own.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<string, Task<TCacheValue>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryGetOrAddAsync(key, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware TryGetOrAdd. Its two-string factory is forwarded alongside key and region.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<string, string, Task<TCacheValue>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryGetOrAddAsync(key, region, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// TryGetOrAdd where the factory yields a CacheItem&lt;TCacheValue&gt;, so the second tuple
        /// element is the item rather than a bare value.
        /// </summary>
        public static async Task<(bool, CacheItem<TCacheValue>)> SafeTryGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryGetOrAddAsync(key, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware CacheItem variant. The tuple comes back exactly as TryGetOrAddAsync returns
        /// it.
        /// </summary>
        public static async Task<(bool, CacheItem<TCacheValue>)> SafeTryGetOrAddAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryGetOrAddAsync(key, region, valueFactory).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        #endregion TryGetOrAdd

        #region Update

        /// <summary>
        /// Wraps UpdateAsync for a key. The async updateValue delegate goes to the manager, and
        /// this method returns the TCacheValue the manager yields.
        /// </summary>
        public static async Task<TCacheValue> SafeUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.UpdateAsync(key, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware UpdateAsync. The arguments are forwarded as key, region, updateValue.
        /// </summary>
        public static async Task<TCacheValue> SafeUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.UpdateAsync(key, region, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Update with maxRetries. The number is passed through unchecked, exactly like the
        /// AddOrUpdate overloads that take it.
        /// </summary>
        public static async Task<TCacheValue> SafeUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.UpdateAsync(key, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region and maxRetries form of UpdateAsync. The argument order mirrors the matching
        /// AddOrUpdate overload minus addValue.
        /// </summary>
        public static async Task<TCacheValue> SafeUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.UpdateAsync(key, region, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        #endregion Update

        #region TryUpdate

        /// <summary>
        /// Try form of update. The (bool, TCacheValue) tuple from TryUpdateAsync is returned
        /// unchanged, so the caller inspects the bool.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryUpdateAsync(key, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware TryUpdateAsync wrapper with the same pass-through of the tuple.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryUpdateAsync(key, region, updateValue).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// TryUpdate with maxRetries forwarded unchanged.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryUpdateAsync(key, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region and maxRetries form of TryUpdateAsync. This is the last value-returning wrapper;
        /// everything below returns a plain Task through SafeDoActionAsync.
        /// </summary>
        public static async Task<(bool, TCacheValue)> SafeTryUpdateAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries)
        {
            return await asyncCacheManager.SafeDoFuncAsync(
                async acm => await acm.TryUpdateAsync(key, region, updateValue, maxRetries).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        #endregion TryUpdate

        #region Expiration

        /// <summary>
        /// Expiration wrappers go through SafeDoActionAsync because ExpireAsync yields no value.
        /// This one forwards an ExpirationMode and a TimeSpan to ExpireAsync.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, ExpirationMode mode, TimeSpan timeout)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, mode, timeout).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware form of the mode-and-timeout overload. Region is inserted after key.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, ExpirationMode mode, TimeSpan timeout)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, region, mode, timeout).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Absolute-expiration form. The DateTimeOffset goes to ExpireAsync as given, with no check
        /// that it lies in the future.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, DateTimeOffset absoluteExpiration)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, absoluteExpiration).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware absolute-expiration form.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, DateTimeOffset absoluteExpiration)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, region, absoluteExpiration).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Sliding-expiration form. It takes only a TimeSpan, and the C# compiler distinguishes it
        /// from the DateTimeOffset overload by parameter type.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, TimeSpan slidingExpiration)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, slidingExpiration).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware sliding-expiration form. Note the signature (string, string, TimeSpan): a
        /// call with key, region and a TimeSpan binds here rather than to the mode-and-timeout
        /// overload, which needs an ExpirationMode.
        /// </summary>
        public static async Task SafeExpireAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region, TimeSpan slidingExpiration)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.ExpireAsync(key, region, slidingExpiration).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps RemoveExpirationAsync for a key, running it only after the manager is initialized.
        /// </summary>
        public static async Task SafeRemoveExpirationAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.RemoveExpirationAsync(key).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Region-aware RemoveExpirationAsync. Like every wrapper here, it lets any exception from
        /// initialization or the manager call reach the caller.
        /// </summary>
        public static async Task SafeRemoveExpirationAsync<TCacheValue>(this IAsyncCacheManager<TCacheValue> asyncCacheManager, string key, string region)
        {
            await asyncCacheManager.SafeDoActionAsync(
                async acm =>
                {
                    await acm.RemoveExpirationAsync(key, region).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);
        }

        #endregion Expiration
    }
}
