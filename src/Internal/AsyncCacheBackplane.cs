using System;
using System.Threading.Tasks;
using CacheManager.Core.AsyncLock;
using CacheManager.Core.Utility;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// Resposible for notifying configured cache systems about changes in other caches.
    /// </summary>
    public abstract class AsyncCacheBackplane : IDisposable
    {
        /// <summary>
        /// This lock is used only for initialization, so it does not serialize the notify or
        /// trigger calls.
        /// </summary>
        private readonly ReentrantAsyncLock _initializeLock = new ReentrantAsyncLock();
        /// <summary>
        /// These counters are static and public, so they are shared by every backplane in the
        /// process. This class never updates them itself.
        /// </summary>
        public static long MessagesSent;
        public static long MessagesReceived;
        public static long SentChunks;
        /// <summary>
        /// This field is null until the first read or write, and holds a boxed bool after that.
        /// </summary>
        private object _initialized;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncCacheBackplane"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        protected AsyncCacheBackplane(ICacheManagerConfiguration configuration)
        {
            Guard.NotNull(configuration, nameof(configuration));

            CacheConfiguration = configuration;
            ConfigurationKey = configuration.BackplaneConfigurationKey;
        }

        /// <summary>
        /// Indicates whether this instance of cache handle was initialized or not.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // The read stores a boxed false when the field is null but returns the old null,
                // which maps to not initialized.
                var value = System.Threading.Interlocked.CompareExchange(ref _initialized, false, null);
                return value != null && (bool)value;
            }

            private set => System.Threading.Interlocked.Exchange(ref _initialized, value);
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public async Task<AsyncCacheBackplane> InitializeAsync()
        {
            // The lock plus the flag check means InternalInitializeAsync runs once. A failed
            // attempt leaves the flag unset, so a later call retries.
            await using ((await _initializeLock.LockAsync()).ConfigureAwait(false))
            {
                if (!IsInitialized)
                {
                    await InternalInitializeAsync().ConfigureAwait(false);
                    IsInitialized = true;
                }

                return this;
            }
        }

        /// <summary>
        /// The initialize method being implemented by derived cache handles. The handle itself should use a
        /// lock object, but should not be exposed to the public.
        /// </summary>
        protected abstract Task InternalInitializeAsync();

        /// <summary>
        /// Finalizes an instance of the <see cref="AsyncCacheBackplane"/> class.
        /// </summary>
        ~AsyncCacheBackplane()
        {
            // The base Dispose(bool) does nothing. Overrides get false here and must not touch
            // managed objects on this path.
            Dispose(false);
        }

        #region Events

        /// <summary>
        /// These events are internal, so only code in this assembly can subscribe to them.
        /// </summary>
        internal event AsyncEventHandler<CacheItemChangedEventArgs> ChangedAsync;

        internal event AsyncEventHandler<EventArgs> ClearedAsync;

        internal event AsyncEventHandler<RegionEventArgs> ClearedRegionAsync;

        internal event AsyncEventHandler<CacheItemEventArgs> RemovedAsync;

        #endregion Events

        public ICacheManagerConfiguration CacheConfiguration { get; }

        public string ConfigurationKey { get; }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose, the finalizer will not call Dispose(false) again.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Notifies all cache handles that a cache item has been changed on a separate cache system.
        /// </summary>
        /// <param name="key">The key of the changed cache item.</param>
        /// <param name="action">The type fo change. Either <c>Add</c>, <c>Update</c> or <c>Remove</c>.</param>
        public abstract Task NotifyChangeAsync(string key, CacheItemChangedEventAction action);

        /// <summary>
        /// Notifies all cache handles that a cache item has been changed on a separate cache system.
        /// </summary>
        /// <param name="key">The key of the changed cache item.</param>
        /// <param name="region">The region of the changed cache item.</param>
        /// <param name="action">The type fo change. Either <c>Add</c>, <c>Update</c> or <c>Remove</c>.</param>
        public abstract Task NotifyChangeAsync(string key, string region, CacheItemChangedEventAction action);

        /// <summary>
        /// Notifies all cache handles that the underlying cache system has been cleared.
        /// </summary>
        public abstract Task NotifyClearAsync();

        /// <summary>
        /// Notifies all cache handles that a region in the underlying cache system has been cleared.
        /// </summary>
        /// <param name="region">The region.</param>
        public abstract Task NotifyClearRegionAsync(string region);

        /// <summary>
        /// Notifies all cache handles that a cache item has been removed on a separate cache system.
        /// </summary>
        /// <param name="key">The key of the item.</param>
        /// <param name="region">The region of the item.</param>
        public abstract Task NotifyRemoveAsync(string key, string region);

        /// <summary>
        /// Notifies all cache handles that a cache item has been removed on a separate cache system.
        /// </summary>
        /// <param name="key">The key of the item.</param>
        public abstract Task NotifyRemoveAsync(string key);

        #region Raise Events

        protected internal async Task TriggerChangedAsync(string key, CacheItemChangedEventAction action)
        {
            // Each trigger is a no-op when nothing is subscribed. The event args are only
            // allocated when someone is listening.
            if (ChangedAsync != null)
            {
                await ChangedAsync.InvokeAllAsync(this, new CacheItemChangedEventArgs(key, action)).ConfigureAwait(false);
            }
        }

        protected internal async Task TriggerChangedAsync(string key, string region, CacheItemChangedEventAction action)
        {
            if (ChangedAsync != null)
            {
                await ChangedAsync.InvokeAllAsync(this, new CacheItemChangedEventArgs(key, region, action)).ConfigureAwait(false);
            }
        }

        protected internal async Task TriggerClearedAsync()
        {
            if (ClearedAsync != null)
            {
                // The cleared event carries no data, so the shared EventArgs.Empty instance is
                // passed.
                await ClearedAsync.InvokeAllAsync(this, EventArgs.Empty).ConfigureAwait(false);
            }
        }

        protected internal async Task TriggerClearedRegionAsync(string region)
        {
            if (ClearedRegionAsync != null)
            {
                await ClearedRegionAsync.InvokeAllAsync(this, new RegionEventArgs(region)).ConfigureAwait(false);
            }
        }

        protected internal async Task TriggerRemovedAsync(string key)
        {
            if (RemovedAsync != null)
            {
                await RemovedAsync.InvokeAllAsync(this, new CacheItemEventArgs(key)).ConfigureAwait(false);
            }
        }

        protected internal async Task TriggerRemovedAsync(string key, string region)
        {
            if (RemovedAsync != null)
            {
                await RemovedAsync.InvokeAllAsync(this, new CacheItemEventArgs(key, region)).ConfigureAwait(false);
            }
        }

        #endregion Raise Events

        #region Dispose

        /// <summary>
        /// Empty by default. The managed flag is true from Dispose() and false from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool managed)
        {
        }

        #endregion Dispose
    }
}
