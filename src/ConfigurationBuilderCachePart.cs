using System;
using System.Linq;
using CacheManager.Core.Utility;

namespace CacheManager.Core
{
    /// <summary>
    /// Builds the <see cref="CacheManagerConfiguration"/> of one cache.
    /// </summary>
    public class ConfigurationBuilderCachePart
    {
        /// <summary>
        /// Gets the configuration being built.
        /// </summary>
        public CacheManagerConfiguration Configuration { get; } = new CacheManagerConfiguration();

        /// <summary>
        /// Adds a cache handle as the next layer.
        /// </summary>
        /// <param name="handleType">The type of the handle; an open generic type is closed over the cache value type.</param>
        /// <param name="handleName">The name of the handle.</param>
        /// <returns>This part.</returns>
        public ConfigurationBuilderCachePart WithHandle(Type handleType, string handleName)
        {
            Guard.NotNull(handleType, nameof(handleType));
            Guard.NotNullOrWhiteSpace(handleName, nameof(handleName));

            Configuration.CacheHandleConfigurations.Add(new CacheHandleConfiguration(handleType, handleName));
            return this;
        }

        /// <summary>
        /// Sets the expiration default of the handle added last.
        /// </summary>
        /// <param name="mode">The expiration mode.</param>
        /// <param name="timeout">The expiration timeout.</param>
        /// <returns>This part.</returns>
        public ConfigurationBuilderCachePart WithExpiration(ExpirationMode mode, TimeSpan timeout)
        {
            var handle = Configuration.CacheHandleConfigurations.LastOrDefault()
                ?? throw new InvalidOperationException("Add a cache handle before its expiration.");

            handle.ExpirationMode = mode;
            handle.ExpirationTimeout = timeout;
            return this;
        }

        /// <summary>
        /// Sets the backplane that keeps this cache consistent with others of the same key.
        /// </summary>
        /// <param name="backplaneType">The type of the backplane.</param>
        /// <param name="configurationKey">The key shared by the caches kept consistent.</param>
        /// <returns>This part.</returns>
        public ConfigurationBuilderCachePart WithBackplane(Type backplaneType, string configurationKey)
        {
            Guard.NotNull(backplaneType, nameof(backplaneType));

            Configuration.BackplaneType = backplaneType;
            Configuration.BackplaneConfigurationKey = configurationKey;
            return this;
        }
    }
}
