using System;
using System.Globalization;
using System.IO;
using CacheManager.Core.Utility;
using Microsoft.Extensions.Configuration;

namespace CacheManager.Core
{
    /// <summary>
    /// Loads cache configurations from the appsettings.json file in the application's base directory.
    /// </summary>
    public static class ConfigurationBuilder
    {
        /// <summary>
        /// The section that holds the caches when no other is named.
        /// </summary>
        public const string DefaultSectionName = "cacheManager";

        /// <summary>
        /// Loads the cache of the given name from the default section.
        /// </summary>
        /// <param name="cacheName">The name of the cache.</param>
        /// <returns>The configuration.</returns>
        public static CacheManagerConfiguration LoadConfiguration(string cacheName) =>
            LoadConfiguration(DefaultSectionName, cacheName);

        /// <summary>
        /// Loads the cache of the given name from the given section.
        /// </summary>
        /// <param name="sectionName">The section that holds the caches.</param>
        /// <param name="cacheName">The name of the cache.</param>
        /// <returns>The configuration.</returns>
        /// <exception cref="InvalidOperationException">The cache is not in the section.</exception>
        public static CacheManagerConfiguration LoadConfiguration(string sectionName, string cacheName)
        {
            Guard.NotNullOrWhiteSpace(sectionName, nameof(sectionName));
            Guard.NotNullOrWhiteSpace(cacheName, nameof(cacheName));

            var root = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .Build();

            var cache = root.GetSection(sectionName).GetSection(cacheName);
            if (!cache.Exists())
            {
                throw new InvalidOperationException(
                    $"No cache named '{cacheName}' in section '{sectionName}' of appsettings.json.");
            }

            var configuration = new CacheManagerConfiguration { Name = cacheName };
            if (cache["maxRetries"] != null)
            {
                configuration.MaxRetries = int.Parse(cache["maxRetries"], CultureInfo.InvariantCulture);
            }

            foreach (var handle in cache.GetSection("handles").GetChildren())
            {
                var handleConfiguration = new CacheHandleConfiguration(Type.GetType(handle["type"], true), handle["name"]);
                if (handle["expirationMode"] != null)
                {
                    handleConfiguration.ExpirationMode = (ExpirationMode)Enum.Parse(typeof(ExpirationMode), handle["expirationMode"], true);
                    handleConfiguration.ExpirationTimeout = TimeSpan.Parse(handle["expirationTimeout"] ?? "0", CultureInfo.InvariantCulture);
                }

                configuration.CacheHandleConfigurations.Add(handleConfiguration);
            }

            var backplane = cache.GetSection("backplane");
            if (backplane["type"] != null)
            {
                configuration.BackplaneType = Type.GetType(backplane["type"], true);
                configuration.BackplaneConfigurationKey = backplane["key"];
            }

            return configuration;
        }
    }
}
