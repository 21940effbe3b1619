using System;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// The statistics of one cache handle. Nothing reads counters yet, so it keeps none.
    /// </summary>
    /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
    public sealed class CacheStats<TCacheValue> : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CacheStats{TCacheValue}"/> class.
        /// </summary>
        /// <param name="cacheName">The name of the cache manager.</param>
        /// <param name="handleName">The name of the cache handle.</param>
        /// <param name="enabled">Whether statistics are enabled.</param>
        /// <param name="enablePerformanceCounters">Whether performance counters are enabled.</param>
        public CacheStats(string cacheName, string handleName, bool enabled, bool enablePerformanceCounters)
        {
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }
}
