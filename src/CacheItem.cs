using System;
using CacheManager.Core.Utility;

namespace CacheManager.Core
{
    /// <summary>
    /// A value stored in the cache under a key and an optional region, with its expiration.
    /// </summary>
    /// <typeparam name="T">The type of the cache value.</typeparam>
    public class CacheItem<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItem{T}"/> class.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="value">The cache value.</param>
        public CacheItem(string key, T value)
            : this(key, null, value, ExpirationMode.Default, TimeSpan.Zero, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItem{T}"/> class.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="region">The cache region.</param>
        /// <param name="value">The cache value.</param>
        public CacheItem(string key, string region, T value)
            : this(key, region, value, ExpirationMode.Default, TimeSpan.Zero, false)
        {
            Guard.NotNullOrWhiteSpace(region, nameof(region));
        }

        private CacheItem(string key, string region, T value, ExpirationMode expiration, TimeSpan timeout, bool usesExpirationDefaults)
        {
            Guard.NotNullOrWhiteSpace(key, nameof(key));
            Guard.NotNull(value, nameof(value));

            Key = key;
            Region = region;
            Value = value;
            ExpirationMode = expiration;
            ExpirationTimeout = timeout;
            UsesExpirationDefaults = usesExpirationDefaults;
            CreatedUtc = DateTime.UtcNow;
            LastAccessedUtc = CreatedUtc;
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the cache region, or null for an item without a region.
        /// </summary>
        public string Region { get; }

        /// <summary>
        /// Gets the cache value.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Gets the expiration mode.
        /// </summary>
        public ExpirationMode ExpirationMode { get; }

        /// <summary>
        /// Gets the expiration timeout.
        /// </summary>
        public TimeSpan ExpirationTimeout { get; }

        /// <summary>
        /// Gets a value indicating whether the expiration was taken from the cache handle's
        /// configuration.
        /// </summary>
        public bool UsesExpirationDefaults { get; }

        /// <summary>
        /// Gets when this item, and so its expiration, was created.
        /// </summary>
        public DateTime CreatedUtc { get; }

        /// <summary>
        /// Gets or sets when the item was last accessed; sliding expiration counts from it.
        /// </summary>
        public DateTime LastAccessedUtc { get; set; }

        /// <summary>
        /// Creates a copy of this item with another value.
        /// </summary>
        /// <param name="value">The new value.</param>
        /// <returns>The new item.</returns>
        public CacheItem<T> WithValue(T value) =>
            new CacheItem<T>(Key, Region, value, ExpirationMode, ExpirationTimeout, UsesExpirationDefaults);

        /// <summary>
        /// Creates a copy of this item with another expiration.
        /// </summary>
        /// <param name="mode">The expiration mode.</param>
        /// <param name="timeout">The expiration timeout.</param>
        /// <param name="usesExpirationDefaults">Whether the expiration comes from the configuration.</param>
        /// <returns>The new item.</returns>
        public CacheItem<T> WithExpiration(ExpirationMode mode, TimeSpan timeout, bool usesExpirationDefaults) =>
            new CacheItem<T>(Key, Region, Value, mode, timeout, usesExpirationDefaults);
    }
}
