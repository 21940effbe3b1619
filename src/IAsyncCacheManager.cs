using System;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// A cache over one or more layers of cache handles, with atomic updates and expiration.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public interface IAsyncCacheManager<TCacheValue> : IAsyncCache<TCacheValue>
    {
        /// <summary>
        /// Gets a value indicating whether <see cref="InitializeAsync"/> has completed.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Initializes the cache handles, once.
        /// </summary>
        /// <returns>This cache manager.</returns>
        Task<IAsyncCacheManager<TCacheValue>> InitializeAsync();

        /// <summary>
        /// Adds the value, or updates the stored one where the key exists.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="addValue">The value to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Adds the value to a region, or updates the stored one where the key exists there.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="addValue">The value to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Adds the value, or updates the stored one where the key exists.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="addValue">The value to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often to try again when the item vanishes between add and update.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(string key, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Adds the value to a region, or updates the stored one where the key exists there.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="addValue">The value to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often to try again when the item vanishes between add and update.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(string key, string region, TCacheValue addValue, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Adds the item, or updates the stored one where its key exists.
        /// </summary>
        /// <param name="addItem">The item to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Adds the item, or updates the stored one where its key exists.
        /// </summary>
        /// <param name="addItem">The item to add.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often to try again when the item vanishes between add and update.</param>
        /// <returns>The added or updated value.</returns>
        Task<TCacheValue> AddOrUpdateAsync(CacheItem<TCacheValue> addItem, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Gets the stored value, or adds the given one where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value to add.</param>
        /// <returns>The stored or added value.</returns>
        Task<TCacheValue> GetOrAddAsync(string key, TCacheValue value);

        /// <summary>
        /// Gets the stored value of a region, or adds the given one where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="value">The value to add.</param>
        /// <returns>The stored or added value.</returns>
        Task<TCacheValue> GetOrAddAsync(string key, string region, TCacheValue value);

        /// <summary>
        /// Gets the stored value, or adds the factory's where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueFactory">Makes the value to add; runs only for a missing key.</param>
        /// <returns>The stored or added value.</returns>
        Task<TCacheValue> GetOrAddAsync(string key, Func<string, Task<TCacheValue>> valueFactory);

        /// <summary>
        /// Gets the stored value of a region, or adds the factory's where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="valueFactory">Makes the value to add; runs only for a missing key.</param>
        /// <returns>The stored or added value.</returns>
        Task<TCacheValue> GetOrAddAsync(string key, string region, Func<string, string, Task<TCacheValue>> valueFactory);

        /// <summary>
        /// Gets the stored item, or adds the factory's where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueFactory">Makes the item to add; runs only for a missing key.</param>
        /// <returns>The stored or added item.</returns>
        Task<CacheItem<TCacheValue>> GetOrAddAsync(string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory);

        /// <summary>
        /// Gets the stored item of a region, or adds the factory's where the key is missing.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="valueFactory">Makes the item to add; runs only for a missing key.</param>
        /// <returns>The stored or added item.</returns>
        Task<CacheItem<TCacheValue>> GetOrAddAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory);

        /// <summary>
        /// Like GetOrAddAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueFactory">Makes the value to add; runs only for a missing key.</param>
        /// <returns>Whether a value was got or added, and the value.</returns>
        Task<(bool, TCacheValue)> TryGetOrAddAsync(string key, Func<string, Task<TCacheValue>> valueFactory);

        /// <summary>
        /// Like GetOrAddAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="valueFactory">Makes the value to add; runs only for a missing key.</param>
        /// <returns>Whether a value was got or added, and the value.</returns>
        Task<(bool, TCacheValue)> TryGetOrAddAsync(string key, string region, Func<string, string, Task<TCacheValue>> valueFactory);

        /// <summary>
        /// Like GetOrAddAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueFactory">Makes the item to add; runs only for a missing key.</param>
        /// <returns>Whether an item was got or added, and the item.</returns>
        Task<(bool, CacheItem<TCacheValue>)> TryGetOrAddAsync(string key, Func<string, Task<CacheItem<TCacheValue>>> valueFactory);

        /// <summary>
        /// Like GetOrAddAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="valueFactory">Makes the item to add; runs only for a missing key.</param>
        /// <returns>Whether an item was got or added, and the item.</returns>
        Task<(bool, CacheItem<TCacheValue>)> TryGetOrAddAsync(string key, string region, Func<string, string, Task<CacheItem<TCacheValue>>> valueFactory);

        /// <summary>
        /// Updates the stored value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>The new value.</returns>
        /// <exception cref="InvalidOperationException">The key is missing or the function returned null.</exception>
        Task<TCacheValue> UpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Updates the stored value of a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>The new value.</returns>
        /// <exception cref="InvalidOperationException">The key is missing or the function returned null.</exception>
        Task<TCacheValue> UpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Updates the stored value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often the cache handle may try again.</param>
        /// <returns>The new value.</returns>
        /// <exception cref="InvalidOperationException">The key is missing or the function returned null.</exception>
        Task<TCacheValue> UpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Updates the stored value of a region.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often the cache handle may try again.</param>
        /// <returns>The new value.</returns>
        /// <exception cref="InvalidOperationException">The key is missing or the function returned null.</exception>
        Task<TCacheValue> UpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Like UpdateAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>Whether the value was updated, and the new value.</returns>
        Task<(bool, TCacheValue)> TryUpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Like UpdateAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <returns>Whether the value was updated, and the new value.</returns>
        Task<(bool, TCacheValue)> TryUpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue);

        /// <summary>
        /// Like UpdateAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often the cache handle may try again.</param>
        /// <returns>Whether the value was updated, and the new value.</returns>
        Task<(bool, TCacheValue)> TryUpdateAsync(string key, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Like UpdateAsync, but answers false where that would throw.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="updateValue">Makes the new value from the stored one.</param>
        /// <param name="maxRetries">How often the cache handle may try again.</param>
        /// <returns>Whether the value was updated, and the new value.</returns>
        Task<(bool, TCacheValue)> TryUpdateAsync(string key, string region, Func<TCacheValue, Task<TCacheValue>> updateValue, int maxRetries);

        /// <summary>
        /// Sets the expiration of a stored item; a missing key is left alone.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="mode">The expiration mode.</param>
        /// <param name="timeout">The expiration timeout.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, ExpirationMode mode, TimeSpan timeout);

        /// <summary>
        /// Sets the expiration of a stored item of a region; a missing key is left alone.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="mode">The expiration mode.</param>
        /// <param name="timeout">The expiration timeout.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, string region, ExpirationMode mode, TimeSpan timeout);

        /// <summary>
        /// Lets a stored item expire at the given time.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="absoluteExpiration">When the item expires.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, DateTimeOffset absoluteExpiration);

        /// <summary>
        /// Lets a stored item of a region expire at the given time.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="absoluteExpiration">When the item expires.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, string region, DateTimeOffset absoluteExpiration);

        /// <summary>
        /// Lets a stored item expire when it has not been accessed for the given time.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="slidingExpiration">The sliding timeout.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, TimeSpan slidingExpiration);

        /// <summary>
        /// Lets a stored item of a region expire when it has not been accessed for the given time.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <param name="slidingExpiration">The sliding timeout.</param>
        /// <returns>The task.</returns>
        Task ExpireAsync(string key, string region, TimeSpan slidingExpiration);

        /// <summary>
        /// Lets a stored item never expire.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The task.</returns>
        Task RemoveExpirationAsync(string key);

        /// <summary>
        /// Lets a stored item of a region never expire.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="region">The region.</param>
        /// <returns>The task.</returns>
        Task RemoveExpirationAsync(string key, string region);
    }
}
