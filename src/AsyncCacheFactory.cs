namespace CacheManager.Core
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using CacheManager.Core.Utility;

    /// <summary>
    /// An <see cref="AsyncCacheFactory"/> that provides methods to create a <see cref="IAsyncCacheManager{TCacheValue}"/>.
    /// </summary>
    public static class AsyncCacheFactory
    {
        /// <summary>
        /// Builds a cache for value of type <see cref="object"/> using the given settings.
        /// </summary>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{object}"/>.</returns>
        public static IAsyncCacheManager<object> Build(
            string cacheName,
            Action<ConfigurationBuilderCachePart> settings)
        {
            // This is a shortcut to the generic overload with object as the value type, so every
            // rule of Build<TCacheValue> applies here too.
            return AsyncCacheFactory.Build<object>(cacheName, settings);
        }

        /// <summary>
        /// Builds a cache for value of type <see cref="object"/> using the given settings.
        /// </summary>
        /// <para>The <see cref="Guid"/>String("N") is used as instance name.</para>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{object}"/>.</returns>
        public static IAsyncCacheManager<object> Build(Action<ConfigurationBuilderCachePart> settings)
        {
            // Guid.NewGuid().ToString("N") gives 32 hexadecimal digits without hyphens, so each
            // call gets its own cache name.
            return AsyncCacheFactory.Build<object>(Guid.NewGuid().ToString("N"), settings);
        }

        /// <summary>
        /// Builds a cache for value using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> Build<TCacheValue>(
            string cacheName,
            Action<ConfigurationBuilderCachePart> settings)
        {
            // The settings delegate is checked before it is invoked. cacheName itself is not
            // checked here.
            Guard.NotNull(settings, nameof(settings));

            // A fresh builder part is created on every call, so one cache's settings never leak
            // into another.
            var config = new ConfigurationBuilderCachePart();
            // The caller's delegate fills in the configuration before the name is assigned below.
            settings(config);
            // The name is assigned after settings have run, so this cacheName always overrides any
            // name the delegate set.
            config.Configuration.Name = cacheName;
            // This only constructs the manager and does not initialize it. The Safe* extensions,
            // or the BuildAsync variants, are what perform initialization.
            return new AsyncBaseCacheManager<TCacheValue>(config.Configuration);
        }

        /// <summary>
        /// Builds a cache for value using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <para>The <see cref="Guid"/>String("N") is used as instance name.</para>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> Build<TCacheValue>(Action<ConfigurationBuilderCachePart> settings)
        {
            return AsyncCacheFactory.Build<TCacheValue>(Guid.NewGuid().ToString("N"), settings);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="object"/>.</returns>
        public static object Build(
            Type cacheValueType,
            string cacheName,
            Action<ConfigurationBuilderCachePart> settings)
        {
            // The type is checked first because MakeGenericMethod needs a concrete value type to
            // close the method over.
            Guard.NotNull(cacheValueType, nameof(cacheValueType));
            // The method is found by reflection because the value type is only known at run time.
            // Two arguments are passed, so the generic Build that gets picked must be the
            // (cacheName, settings) overload. The result is returned as object, and the caller
            // casts it to the closed IAsyncCacheManager type.
            return typeof(AsyncCacheFactory)
                .GetTypeInfo()
                .GetDeclaredMethods(nameof(Build))
                .First(p => p.IsGenericMethod)
                .MakeGenericMethod(cacheValueType)
                .Invoke(null, new object[] { cacheName, settings });
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <para>The <see cref="Guid"/>String("N") is used as instance name.</para>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static object Build(Type cacheValueType, Action<ConfigurationBuilderCachePart> settings)
        {
            // The generated Guid name is passed to the three-argument overload, which picks the
            // generic Build by reflection.
            return AsyncCacheFactory.Build(cacheValueType, Guid.NewGuid().ToString("N"), settings);
        }

        /// <summary>
        /// Builds a <see cref="IAsyncCacheManager{TCacheValue}" /> using the named cache from configuration.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> FromConfiguration<TCacheValue>(string cacheName)
        {
            // The configuration is loaded using the cache name alone, then handed to the overload
            // that sets the name and constructs the manager.
            var config = ConfigurationBuilder.LoadConfiguration(cacheName);
            return FromConfiguration<TCacheValue>(cacheName, config);
        }

        /// <summary>
        /// Builds a <see cref="IAsyncCacheManager{TCacheValue}" /> using the named cache from configuration.
        /// </summary>
        /// <param name="cacheValueType">Type of the cache value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <returns>A new instance of <see cref="Object"/> of type <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static object FromConfiguration(Type cacheValueType, string cacheName)
        {
            // This is the run-time-type variant of loading by cache name. The manager is built
            // through the reflection-based overload.
            var config = ConfigurationBuilder.LoadConfiguration(cacheName);
            return FromConfiguration(cacheValueType, cacheName, config);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="sectionName">Name of the section the cache config is stored in.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> FromConfiguration<TCacheValue>(string cacheName, string sectionName)
        {
            // LoadConfiguration takes the section first and the cache name second, which is the
            // reverse of this method's parameter order.
            var config = ConfigurationBuilder.LoadConfiguration(sectionName, cacheName);
            return FromConfiguration<TCacheValue>(cacheName, config);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="sectionName">Name of the section the cache config is stored in.</param>
        /// <returns>A new instance of <see cref="Object"/> of type <see cref="IAsyncCacheManager{TCacheValue}"/></returns>
        public static object FromConfiguration(Type cacheValueType, string cacheName, string sectionName)
        {
            // Section comes first and cache name second here as well, the reverse of the
            // parameters above.
            var config = ConfigurationBuilder.LoadConfiguration(sectionName, cacheName);
            return FromConfiguration(cacheValueType, cacheName, config);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> FromConfiguration<TCacheValue>(string cacheName, ICacheManagerConfiguration configuration)
        {
            // The configuration is checked before the cast below uses it.
            Guard.NotNull(configuration, nameof(configuration));
            // Only CacheManagerConfiguration is accepted. Any other ICacheManagerConfiguration
            // implementation fails at this cast.
            var config = (CacheManagerConfiguration)configuration;
            // This writes the name into the caller's own configuration object, so the caller's
            // instance is changed and ends up carrying this cache's name.
            config.Name = cacheName;

            // The manager is constructed without being initialized; initialization happens later
            // through the Safe* extensions or an explicit InitializeAsync.
            return new AsyncBaseCacheManager<TCacheValue>(config);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static IAsyncCacheManager<TCacheValue> FromConfiguration<TCacheValue>(ICacheManagerConfiguration configuration)
        {
            // A configuration with no cache name gets a Guid name in "N" form: 32 hexadecimal
            // digits.
            return FromConfiguration<TCacheValue>(Guid.NewGuid().ToString("N"), configuration);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="Object"/> of type <see cref="IAsyncCacheManager{TCacheValue}"/></returns>
        public static object FromConfiguration(Type cacheValueType, string cacheName, ICacheManagerConfiguration configuration)
        {
            // Both arguments are checked before MakeGenericType and the cast below use them.
            Guard.NotNull(cacheValueType, nameof(cacheValueType));
            Guard.NotNull(configuration, nameof(configuration));
            // The same cast rule and caller-side name change apply as in the generic overload.
            var config = (CacheManagerConfiguration)configuration;
            config.Name = cacheName;
            // AsyncBaseCacheManager is closed over the value type at run time. For example,
            // passing typeof(string) yields AsyncBaseCacheManager<string>.
            var cacheType = typeof(AsyncBaseCacheManager<>).MakeGenericType(cacheValueType);

            // Activator picks the constructor that takes the configuration. The returned manager
            // is not yet initialized.
            return Activator.CreateInstance(cacheType, config);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="Object"/> of type <see cref="IAsyncCacheManager{TCacheValue}"/></returns>
        public static object FromConfiguration(Type cacheValueType, ICacheManagerConfiguration configuration)
        {
            // A Guid name is generated and passed on to the run-time-type overload.
            return FromConfiguration(cacheValueType, Guid.NewGuid().ToString("N"), configuration);
        }

        /// <summary>
        /// Builds a cache for value of type <see cref="object"/> using the given settings.
        /// </summary>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{object}"/>.</returns>
        public static async Task<IAsyncCacheManager<object>> BuildAsync(string cacheName, Action<ConfigurationBuilderCachePart> settings)
        {
            // BuildAsync differs from Build in that the manager it returns has already been
            // initialized.
            return await AsyncCacheFactory.BuildAsync<object>(cacheName, settings)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of type <see cref="object"/> using the given settings.
        /// <para> The <see cref="Guid"/>String("N") is used as instance name.</para>
        /// </summary>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{object}"/>.</returns>
        public static async Task<IAsyncCacheManager<object>> BuildAsync(Action<ConfigurationBuilderCachePart> settings)
        {
            // A Guid name is generated, and the object-typed cache is built and initialized.
            return await AsyncCacheFactory.BuildAsync<object>(Guid.NewGuid().ToString("N"), settings)
               .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> BuildAsync<TCacheValue>(
            string cacheName,
            Action<ConfigurationBuilderCachePart> settings)
        {
            // Settings are checked before the delegate is invoked.
            Guard.NotNull(settings, nameof(settings));

            // The variable is called server, but it is simply a fresh configuration builder part
            // for this cache.
            var server = new ConfigurationBuilderCachePart();
            settings(server);
            // The name is set after the delegate has run, so cacheName always wins over any name
            // the delegate set.
            server.Configuration.Name = cacheName;
            var cacheManager = new AsyncBaseCacheManager<TCacheValue>(server.Configuration);
            // The manager is only handed out after initialization has been awaited. The awaited
            // result is returned as the manager.
            return await cacheManager.InitializeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> BuildAsync<TCacheValue>(Action<ConfigurationBuilderCachePart> settings)
        {
            // A Guid name is generated, then the generic overload builds and initializes the
            // cache.
            return await AsyncCacheFactory.BuildAsync<TCacheValue>(Guid.NewGuid().ToString("N"), settings)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="object"/>.</returns>
        public static async Task<object> BuildAsync(
            Type cacheValueType,
            string cacheName,
            Action<ConfigurationBuilderCachePart> settings)
        {
            // The value type is needed to close the generic method, so it is checked first.
            Guard.NotNull(cacheValueType, nameof(cacheValueType));
            // Two arguments are passed below, so the generic BuildAsync chosen here must be the
            // (cacheName, settings) overload.
            var method = typeof(AsyncCacheFactory)
                .GetTypeInfo()
                .GetDeclaredMethods(nameof(BuildAsync))
                .First(p => p.IsGenericMethod)
                .MakeGenericMethod(cacheValueType);

            // The reflected call returns a task. InvokeAsync from CacheManager.Core.Utility is
            // awaited so that the caller gets the result object rather than the task.
            return await method.InvokeAsync(null, new object[] { cacheName, settings }).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="settings">The settings to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<object> BuildAsync(Type cacheValueType, Action<ConfigurationBuilderCachePart> settings)
        {
            // A Guid name is generated, then the cache is built and initialized through
            // reflection.
            return await AsyncCacheFactory.BuildAsync(cacheValueType, Guid.NewGuid().ToString("N"), settings)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a <see cref="IAsyncCacheManager{TCacheValue}" /> using the named cache from configuration.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> FromConfigurationAsync<TCacheValue>(
            string cacheName)
        {
            // The configuration is loaded by cache name, then handed to the overload that
            // constructs the manager and initializes it.
            var config = ConfigurationBuilder.LoadConfiguration(cacheName);
            return await AsyncCacheFactory.FromConfigurationAsync<TCacheValue>(cacheName, config)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a <see cref="IAsyncCacheManager{TCacheValue}" /> using the named cache from configuration.
        /// </summary>
        /// <param name="cacheValueType">Type of the cache value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <returns>A new instance of <see cref="Object"/> of type <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<object> FromConfigurationAsync(
            Type cacheValueType,
            string cacheName)
        {
            // This is the run-time-type variant: it loads by name and then constructs and
            // initializes the manager through reflection.
            var config = ConfigurationBuilder.LoadConfiguration(cacheName);
            return await AsyncCacheFactory.FromConfigurationAsync(cacheValueType, cacheName, config)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="sectionName">Name of the section the cache config is stored in.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> FromConfigurationAsync<TCacheValue>(
            string cacheName,
            string sectionName)
        {
            // Section comes first and cache name second, the reverse of this method's parameters.
            var config = ConfigurationBuilder.LoadConfiguration(sectionName, cacheName);
            return await AsyncCacheFactory.FromConfigurationAsync<TCacheValue>(cacheName, config)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="sectionName">Name of the section the cache config is stored in.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<object> FromConfigurationAsync(
            Type cacheValueType,
            string cacheName,
            string sectionName)
        {
            // Section comes first and cache name second, the reverse of this method's parameters.
            var config = ConfigurationBuilder.LoadConfiguration(sectionName, cacheName);
            return await AsyncCacheFactory.FromConfigurationAsync(cacheValueType, cacheName, config)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> FromConfigurationAsync<TCacheValue>(
            string cacheName,
            ICacheManagerConfiguration configuration)
        {
            // The configuration is checked before it is cast.
            Guard.NotNull(configuration, nameof(configuration));
            // Only CacheManagerConfiguration instances are accepted here, and the caller's object
            // gets its Name overwritten below.
            var config = (CacheManagerConfiguration)configuration;
            config.Name = cacheName;

            // The instance is constructed first; it is not returned until InitializeAsync has
            // completed.
            var instance = new AsyncBaseCacheManager<TCacheValue>(config);
            // The awaited result of InitializeAsync is what the caller receives as the manager.
            return await instance.InitializeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <typeparam name="TCacheValue">The type of the cache value.</typeparam>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<IAsyncCacheManager<TCacheValue>> FromConfigurationAsync<TCacheValue>(
            ICacheManagerConfiguration configuration)
        {
            // A configuration without a name gets a 32-digit Guid name in "N" form.
            return await AsyncCacheFactory.FromConfigurationAsync<TCacheValue>(Guid.NewGuid().ToString("N"), configuration)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="cacheName">Name of the cache to use.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<object> FromConfigurationAsync(
            Type cacheValueType,
            string cacheName,
            ICacheManagerConfiguration configuration)
        {
            // Both arguments are checked before reflection or the cast uses them.
            Guard.NotNull(cacheValueType, nameof(cacheValueType));
            Guard.NotNull(configuration, nameof(configuration));
            var config = (CacheManagerConfiguration)configuration;
            config.Name = cacheName;
            // The value type is only known at run time, so the generic manager type is closed
            // here.
            var cacheType = typeof(AsyncBaseCacheManager<>).MakeGenericType(cacheValueType);

            // This creates the manager from the configuration; it is initialized only by the
            // reflected call below.
            var cacheInstance = Activator.CreateInstance(cacheType, config);
            // The int in nameof only supplies the member name. The method itself is looked up on
            // the closed cacheType.
            var method = cacheType.GetMethod(nameof(IAsyncCacheManager<int>.InitializeAsync));

            // InitializeAsync takes no arguments, so null is passed. The awaited result is
            // returned as object.
            return await method.InvokeAsync(cacheInstance, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a cache for value of the given type using the given settings.
        /// </summary>
        /// <param name="cacheValueType">Type of the value.</param>
        /// <param name="configuration">The config to build the cache with.</param>
        /// <returns>A new instance of <see cref="IAsyncCacheManager{TCacheValue}"/>.</returns>
        public static async Task<object> FromConfigurationAsync(Type cacheValueType, ICacheManagerConfiguration configuration)
        {
            // A Guid name is generated, then the cache is constructed and initialized by
            // reflection.
            return await FromConfigurationAsync(cacheValueType, Guid.NewGuid().ToString("N"), configuration)
                .ConfigureAwait(false);
        }
    }
}
