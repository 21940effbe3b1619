using System;

namespace CacheManager.Core
{
    /// <summary>
    /// The configuration of one cache handle.
    /// </summary>
    public class CacheHandleConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheHandleConfiguration"/> class.
        /// </summary>
        /// <param name="handleType">The type of the handle; an open generic type is closed over the cache value type.</param>
        /// <param name="name">The name of the handle.</param>
        public CacheHandleConfiguration(Type handleType, string name)
        {
            HandleType = handleType;
            Name = name;
        }

        /// <summary>
        /// Gets the name of the handle.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the type of the handle.
        /// </summary>
        public Type HandleType { get; }

        /// <summary>
        /// Gets or sets the expiration of items that set none.
        /// </summary>
        public ExpirationMode ExpirationMode { get; set; }

        /// <summary>
        /// Gets or sets the timeout of <see cref="ExpirationMode"/>.
        /// </summary>
        public TimeSpan ExpirationTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether statistics are kept.
        /// </summary>
        public bool EnableStatistics { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether performance counters are kept.
        /// </summary>
        public bool EnablePerformanceCounters { get; set; }
    }
}
