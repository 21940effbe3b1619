/*
 * Checks the cache rules the jobs rely on: expiration, layered handles, the update lock, typed
 * reads and argument errors. Each test builds its own cache through AsyncCacheFactory, either in
 * code or from configuration, so no state is shared between tests. The tests act only through the
 * Safe-prefixed calls, except one plain UpdateAsync nested inside an update. Timing tests rely on
 * Task.Delay waits that sit well clear of each timeout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CacheManager.Core;
using CacheManager.Core.Internal;
using Xunit;

namespace CacheManager.Core.Tests
{
    /// <summary>
    /// The rules the jobs rest on: expiration, regions, layers, the update lock and argument errors.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a cache with a single dictionary handle named "memory" whose default expiration
        /// is the given mode and timeout, so tests can change the handle default in one place.
        /// </summary>
        private static Task<IAsyncCacheManager<int>> BuildAsync(ExpirationMode mode, TimeSpan timeout) =>
            AsyncCacheFactory.BuildAsync<int>(settings => settings
                .WithHandle(typeof(AsyncDictionaryCacheHandle<>), "memory")
                .WithExpiration(mode, timeout));

        [Fact]
        public async Task Expiration_ItemsOwnWinsOverTheHandleDefault()
        {
            var cache = await BuildAsync(ExpirationMode.Absolute, TimeSpan.FromMinutes(1));
            await cache.SafePutAsync("default", 1);
            // This item carries its own None expiration, which must survive the handle's
            // one-minute absolute default.
            await cache.SafePutAsync(new CacheItem<int>("own", 1).WithExpiration(ExpirationMode.None, TimeSpan.Zero, false));

            var byDefault = await cache.SafeGetCacheItemAsync("default");
            var own = await cache.SafeGetCacheItemAsync("own");

            Assert.Equal((ExpirationMode.Absolute, TimeSpan.FromMinutes(1), true), (byDefault.ExpirationMode, byDefault.ExpirationTimeout, byDefault.UsesExpirationDefaults));
            Assert.Equal((ExpirationMode.None, TimeSpan.Zero), (own.ExpirationMode, own.ExpirationTimeout));
        }

        [Fact]
        public async Task Expiration_ModeWithoutTimeoutThrows()
        {
            // The handle default is Default with a zero timeout, so nothing fills in the item's
            // missing timeout; a sliding item with a zero timeout must be rejected and not stored.
            var cache = await BuildAsync(ExpirationMode.Default, TimeSpan.Zero);
            var withoutTimeout = new CacheItem<int>("k", 1).WithExpiration(ExpirationMode.Sliding, TimeSpan.Zero, false);

            await Assert.ThrowsAsync<InvalidOperationException>(() => cache.SafePutAsync(withoutTimeout));
            Assert.False(await cache.SafeExistsAsync("k"));
        }

        [Fact]
        public async Task Expiration_AbsoluteEndsTheItemOnTime()
        {
            var cache = await BuildAsync(ExpirationMode.Absolute, TimeSpan.FromMilliseconds(300));
            await cache.SafePutAsync("k", 1);

            Assert.Equal(1, await cache.SafeGetAsync("k"));
            // The 500 ms wait passes the 300 ms absolute timeout with a 200 ms margin.
            await Task.Delay(500);

            Assert.False(await cache.SafeExistsAsync("k"));
            // Add succeeds only because the expired key is gone.
            Assert.True(await cache.SafeAddAsync("k", 2));
        }

        [Fact]
        public async Task Expiration_SlidingIsRenewedByEachGet()
        {
            var cache = await BuildAsync(ExpirationMode.Sliding, TimeSpan.FromMilliseconds(600));
            await cache.SafePutAsync("k", 1);

            // Four reads 200 ms apart span about 800 ms, more than the 600 ms window, so the item
            // lives only because each read renews it.
            for (var i = 0; i < 4; i++)
            {
                await Task.Delay(200);
                Assert.Equal(1, await cache.SafeGetAsync("k"));
            }

            // With no reads for 900 ms the 600 ms window lapses, and the read returns int's
            // default of 0.
            await Task.Delay(900);
            Assert.Equal(0, await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task Layers_AHitInALaterLayerFillsTheEarlierOneAndUpdateDropsItsCopy()
        {
            // The first layer gives items a sliding default, the second none, so the mode tells
            // which layer answered.
            var cache = await AsyncCacheFactory.FromConfigurationAsync<int>("fromFile");
            await cache.SafePutAsync("k", 1);
            Assert.Equal(ExpirationMode.Sliding, (await cache.SafeGetCacheItemAsync("k")).ExpirationMode);

            await cache.SafeUpdateAsync("k", v => Task.FromResult(v + 1));

            // The first read after the update is answered by the second layer (mode None), which
            // shows the update removed the first layer's copy. That read then refills the first
            // layer, so the next read comes back Sliding with the same value.
            var fromSecond = await cache.SafeGetCacheItemAsync("k");
            var fromFirst = await cache.SafeGetCacheItemAsync("k");
            Assert.Equal((ExpirationMode.None, 2), (fromSecond.ExpirationMode, fromSecond.Value));
            Assert.Equal((ExpirationMode.Sliding, 2), (fromFirst.ExpirationMode, fromFirst.Value));
        }

        [Fact]
        public async Task Layers_AnItemExpiredInOneLayerIsDroppedFromTheOthers()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(settings => settings
                .WithHandle(typeof(AsyncDictionaryCacheHandle<>), "first")
                .WithExpiration(ExpirationMode.Absolute, TimeSpan.FromMilliseconds(200))
                .WithHandle(typeof(AsyncDictionaryCacheHandle<>), "second"));
            await cache.SafePutAsync("k", 1);

            // The 400 ms wait is twice the first layer's 200 ms absolute timeout.
            await Task.Delay(400);

            // A 0 read and a false Exists show the copy in the second layer was dropped too, not
            // only the expired one.
            Assert.Equal(0, await cache.SafeGetAsync("k"));
            Assert.False(await cache.SafeExistsAsync("k"));
        }

        [Fact(Timeout = 10000)]
        public async Task UpdateLock_ReentersInOneFlowAndExcludesOtherFlows()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(JobTests.Memory);
            await cache.SafePutAsync("counter", 0);
            await cache.SafePutAsync("inner", 0);
            var inside = 0;
            var overlapped = false;

            // The update of "inner" runs inside the update of "counter": the same flow takes the
            // lock again instead of deadlocking.
            async Task<int> Increment(int value)
            {
                // Sets overlapped whenever two Increment calls are inside at once, which would
                // mean two flows held the "counter" lock together.
                overlapped |= System.Threading.Interlocked.Increment(ref inside) > 1;
                await cache.UpdateAsync("inner", v => Task.FromResult(v + 1));
                await Task.Delay(20);
                System.Threading.Interlocked.Decrement(ref inside);
                return value + 1;
            }

            // Five concurrent updates each run Increment once under the lock, so both counters
            // should end at 5. Each call also updates "inner" while "counter" is locked.
            await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => cache.SafeUpdateAsync("counter", Increment)));

            Assert.False(overlapped);
            Assert.Equal(5, await cache.SafeGetAsync("counter"));
            Assert.Equal(5, await cache.SafeGetAsync("inner"));
        }

        [Fact]
        public async Task AddOrUpdate_LosesNoUpdateUnderConcurrency()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(JobTests.Memory);

            // Twenty thread-pool tasks race on one key: one adds 1 and the rest increment, so the
            // total reaches 20 only if no update is lost.
            await Task.WhenAll(Enumerable.Range(0, 20).Select(_ =>
                Task.Run(() => cache.SafeAddOrUpdateAsync("k", 1, v => Task.FromResult(v + 1)))));

            Assert.Equal(20, await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task GetTyped_ThrowsForAnUnconvertibleValue()
        {
            var cache = await AsyncCacheFactory.BuildAsync(JobTests.Memory);
            await cache.SafePutAsync("k", new object());

            // A plain object cannot become an int, so the typed read must throw and not return a
            // default.
            await Assert.ThrowsAsync<InvalidCastException>(() => cache.SafeGetAsync<int, object>("k"));
        }

        [Fact]
        public async Task Mistakes_AreArgumentAndConfigurationErrors()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(JobTests.Memory);

            // A whitespace key is refused. The null passed as the third argument of the second
            // call counts as an ArgumentException, which includes ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentException>(() => cache.SafeGetAsync(" "));
            await Assert.ThrowsAsync<ArgumentException>(() => cache.SafePutAsync("k", 1, null));
            Assert.Throws<ArgumentNullException>(() => AsyncCacheFactory.Build<int>(null));
            // Settings that add no handle cannot build a cache.
            Assert.Throws<InvalidOperationException>(() => AsyncCacheFactory.Build<int>(settings => { }));
            var missing = Assert.Throws<InvalidOperationException>(() => AsyncCacheFactory.FromConfiguration<int>("noSuchCache"));
            // The error message must name the cache that was not found in configuration.
            Assert.Contains("noSuchCache", missing.Message);
        }
    }
}
