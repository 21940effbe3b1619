/*
 * Builds managers on dictionary handles joined by the in-process backplane and checks, through
 * Safe* calls, which copies are dropped after another manager writes, removes or clears, how the
 * static message counters move, and that settings can name the backplane.
 */
using System;
using System.Threading.Tasks;
using CacheManager.Core;
using CacheManager.Core.Internal;
using Xunit;

namespace CacheManager.Core.Tests
{
    /// <summary>
    /// Managers built with one backplane key stay consistent; others hear nothing.
    /// </summary>
    public class BackplaneTests
    {
        /// <summary>
        /// The key becomes the backplane's configuration key, and a backplane only sends to joined
        /// backplanes whose key is equal, so this string alone decides which managers hear each
        /// other.
        /// </summary>
        private static Action<ConfigurationBuilderCachePart> WithBackplane(string key) =>
            settings => settings
                .WithHandle(typeof(AsyncDictionaryCacheHandle<>), "memory")
                .WithBackplane(typeof(AsyncInProcessBackplane), key);

        [Fact]
        public async Task Backplane_ChangesReachTheManagersWithTheSameKeyOnly()
        {
            // A new key per test keeps these managers apart from backplanes that other tests left
            // in the process-wide list.
            var key = Guid.NewGuid().ToString("N");
            var sender = AsyncCacheFactory.Build<int>(WithBackplane(key));
            var receiver = await AsyncCacheFactory.BuildAsync<int>(WithBackplane(key));
            var stranger = await AsyncCacheFactory.BuildAsync<int>(WithBackplane("other" + key));

            // The sender joins its backplane when it is initialized: until then it does not hear
            // the receiver, so both hold "update".
            await sender.PutAsync("update", 1);
            foreach (var cache in new[] { receiver, stranger })
            {
                foreach (var item in new[] { "put", "update", "remove", "kept" })
                {
                    await cache.SafePutAsync(item, 1);
                }

                await cache.SafePutAsync("k", 1, "region");
            }

            // Being the sender's first Safe call, this one initializes it, so from here on its
            // changes reach the receiver.
            await sender.SafePutAsync("put", 2);
            await sender.SafeUpdateAsync("update", v => Task.FromResult(v + 1));
            await sender.SafeRemoveAsync("remove");
            await sender.SafeClearRegionAsync("region");

            // Notifications carry key, region and action but no value, so the receiver is expected
            // to lose its copy of a put or updated key rather than take the new value.
            Assert.False(await receiver.SafeExistsAsync("put"));
            Assert.False(await receiver.SafeExistsAsync("update"));
            Assert.False(await receiver.SafeExistsAsync("remove"));
            Assert.False(await receiver.SafeExistsAsync("k", "region"));
            Assert.True(await receiver.SafeExistsAsync("kept"));

            await sender.SafeClearAsync();

            Assert.False(await receiver.SafeExistsAsync("kept"));
            // The stranger's key differs, so none of the sender's messages reached it and all its
            // items still hold 1.
            Assert.Equal(1, await stranger.SafeGetAsync("remove"));
            Assert.Equal(1, await stranger.SafeGetAsync("k", "region"));
            Assert.Equal(1, await stranger.SafeGetAsync("kept"));
        }

        [Fact]
        public async Task Backplane_CountsMessagesAndADisposedManagerHearsNothing()
        {
            var key = Guid.NewGuid().ToString("N");
            var sender = await AsyncCacheFactory.BuildAsync<int>(WithBackplane(key));
            var receiver = await AsyncCacheFactory.BuildAsync<int>(WithBackplane(key));
            var asyncReceiver = await AsyncCacheFactory.BuildAsync<int>(WithBackplane(key));
            var (sent, received) = (AsyncCacheBackplane.MessagesSent, AsyncCacheBackplane.MessagesReceived);

            // One put sends one message heard by two receivers; after both are disposed and leave
            // the list, the second put sends one message heard by none, so sent grows by 2 and
            // received by 2.
            await sender.SafePutAsync("k", 1);
            receiver.Dispose();
            await asyncReceiver.DisposeAsync();
            await sender.SafePutAsync("k", 2);

            Assert.Equal((sent + 2, received + 2), (AsyncCacheBackplane.MessagesSent, AsyncCacheBackplane.MessagesReceived));
        }

        [Fact]
        public async Task Backplane_IsReadFromAppSettings()
        {
            // Both managers read the same settings entry and so share a backplane key; the first's
            // put is expected to remove the second's copy.
            var first = await AsyncCacheFactory.FromConfigurationAsync<int>("withBackplane", "withBackplane");
            var second = await AsyncCacheFactory.FromConfigurationAsync<int>("withBackplane", "withBackplane");
            await second.SafePutAsync("k", 1);

            await first.SafePutAsync("k", 2);

            Assert.False(await second.SafeExistsAsync("k"));
            Assert.Equal(2, await first.SafeGetAsync("k"));
        }
    }
}
