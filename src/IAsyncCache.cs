using System;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// The asynchronous operations of a cache.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public interface IAsyncCache<TCacheValue> : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Adds a value if the key does not exist yet.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value was added.</returns>
        Task<bool> AddAsync(string key, TCacheValue value);

        /// <summary>
        /// Adds a value to a region if the key does not exist there yet.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value was added.</returns>
        Task<bool> AddAsync(string key, string region, TCacheValue value);

        /// <summary>
        /// Adds an item if its key does not exist yet.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns><c>true</c> if the item was added.</returns>
        Task<bool> AddAsync(CacheItem<TCacheValue> item);

        /// <summary>
        /// Stores a value, replacing one stored under the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns>The task.</returns>
        Task PutAsync(string key, TCacheValue value);

        /// <summary>
        /// Stores a value in a region, replacing one stored under the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="value">The value.</param>
        /// <returns>The task.</returns>
        Task PutAsync(string key, string region, TCacheValue value);

        /// <summary>
        /// Stores an item, replacing one stored under its key.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The task.</returns>
        Task PutAsync(CacheItem<TCacheValue> item);

        /// <summary>
        /// Gets a value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The value, or the default on a miss.</returns>
        Task<TCacheValue> GetAsync(string key);

        /// <summary>
        /// Gets a value from a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns>The value, or the default on a miss.</returns>
        Task<TCacheValue> GetAsync(string key, string region);

        /// <summary>
        /// Gets a value converted to <typeparamref name="TOut"/>.
        /// </summary>
        /// <typeparam name="TOut">The type to convert to.</typeparam>
        /// <param name="key">The key.</param>
        /// <returns>The value, or the default on a miss.</returns>
        Task<TOut> GetAsync<TOut>(string key);

        /// <summary>
        /// Gets a value from a region converted to <typeparamref name="TOut"/>.
        /// </summary>
        /// <typeparam name="TOut">The type to convert to.</typeparam>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns>The value, or the default on a miss.</returns>
        Task<TOut> GetAsync<TOut>(string key, string region);

        /// <summary>
        /// Gets an item.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The item, or null on a miss.</returns>
        Task<CacheItem<TCacheValue>> GetCacheItemAsync(string key);

        /// <summary>
        /// Gets an item from a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns>The item, or null on a miss.</returns>
        Task<CacheItem<TCacheValue>> GetCacheItemAsync(string key, string region);

        /// <summary>
        /// Checks whether a key exists.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><c>true</c> if it exists.</returns>
        Task<bool> ExistsAsync(string key);

        /// <summary>
        /// Checks whether a key exists in a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns><c>true</c> if it exists.</returns>
        Task<bool> ExistsAsync(string key, string region);

        /// <summary>
        /// Removes a key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><c>true</c> if it was removed.</returns>
        Task<bool> RemoveAsync(string key);

        /// <summary>
        /// Removes a key from a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns><c>true</c> if it was removed.</returns>
        Task<bool> RemoveAsync(string key, string region);

        /// <summary>
        /// Removes every item.
        /// </summary>
        /// <returns>The task.</returns>
        Task ClearAsync();

        /// <summary>
        /// Removes every item of a region.
        /// </summary>
        /// <param name="region">The region.</param>
        /// <returns>The task.</returns>
        Task ClearRegionAsync(string region);
    }
}
