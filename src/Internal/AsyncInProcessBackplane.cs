using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CacheManager.Core.Internal
{
    /// <summary>
    /// The backplane of the caches in one process: each notification reaches the other
    /// initialized backplanes that share its <see cref="AsyncCacheBackplane.ConfigurationKey"/>.
    /// </summary>
    public class AsyncInProcessBackplane : AsyncCacheBackplane
    {
        /// <summary>
        /// The initialized backplanes that are not disposed.
        /// </summary>
        private static readonly List<AsyncInProcessBackplane> Joined = new List<AsyncInProcessBackplane>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncInProcessBackplane"/> class.
        /// </summary>
        /// <param name="configuration">The configuration of the cache manager.</param>
        public AsyncInProcessBackplane(ICacheManagerConfiguration configuration)
            : base(configuration)
        {
        }

        /// <inheritdoc />
        public override Task NotifyChangeAsync(string key, CacheItemChangedEventAction action) =>
            SendAsync(receiver => receiver.TriggerChangedAsync(key, action));

        /// <inheritdoc />
        public override Task NotifyChangeAsync(string key, string region, CacheItemChangedEventAction action) =>
            SendAsync(receiver => receiver.TriggerChangedAsync(key, region, action));

        /// <inheritdoc />
        public override Task NotifyClearAsync() => SendAsync(receiver => receiver.TriggerClearedAsync());

        /// <inheritdoc />
        public override Task NotifyClearRegionAsync(string region) =>
            SendAsync(receiver => receiver.TriggerClearedRegionAsync(region));

        /// <inheritdoc />
        public override Task NotifyRemoveAsync(string key, string region) =>
            SendAsync(receiver => receiver.TriggerRemovedAsync(key, region));

        /// <inheritdoc />
        public override Task NotifyRemoveAsync(string key) => SendAsync(receiver => receiver.TriggerRemovedAsync(key));

        /// <inheritdoc />
        protected override Task InternalInitializeAsync()
        {
            lock (Joined)
            {
                Joined.Add(this);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override void Dispose(bool managed)
        {
            lock (Joined)
            {
                Joined.Remove(this);
            }

            base.Dispose(managed);
        }

        private async Task SendAsync(Func<AsyncInProcessBackplane, Task> trigger)
        {
            AsyncInProcessBackplane[] receivers;
            lock (Joined)
            {
                receivers = Joined.Where(other => other != this && other.ConfigurationKey == ConfigurationKey).ToArray();
            }

            Interlocked.Increment(ref MessagesSent);
            foreach (var receiver in receivers)
            {
                Interlocked.Increment(ref MessagesReceived);
                await trigger(receiver).ConfigureAwait(false);
            }
        }
    }
}
