using System;
using System.Collections.Generic;

namespace CacheManager.Core
{
    /// <summary>
    /// The configuration of a cache manager.
    /// </summary>
    public class CacheManagerConfiguration : ICacheManagerConfiguration
    {
        /// <inheritdoc />
        public string Name { get; set; }

        /// <inheritdoc />
        public IList<CacheHandleConfiguration> CacheHandleConfigurations { get; } = new List<CacheHandleConfiguration>();

        /// <inheritdoc />
        public int MaxRetries { get; set; } = 50;

        /// <inheritdoc />
        public Type BackplaneType { get; set; }

        /// <inheritdoc />
        public string BackplaneConfigurationKey { get; set; }
    }
}
