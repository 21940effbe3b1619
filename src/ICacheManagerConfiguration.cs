using System;
using System.Collections.Generic;

namespace CacheManager.Core
{
    /// <summary>
    /// The configuration of a cache manager.
    /// </summary>
    public interface ICacheManagerConfiguration
    {
        /// <summary>
        /// Gets the name of the cache.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the configurations of the cache handles, first layer first.
        /// </summary>
        IList<CacheHandleConfiguration> CacheHandleConfigurations { get; }

        /// <summary>
        /// Gets how often an operation that lost a race is tried again, where the caller gives no count.
        /// </summary>
        int MaxRetries { get; }

        /// <summary>
        /// Gets the type of the backplane, or null for none.
        /// </summary>
        Type BackplaneType { get; }

        /// <summary>
        /// Gets the key that joins the backplanes of caches that are kept consistent.
        /// </summary>
        string BackplaneConfigurationKey { get; }
    }
}
