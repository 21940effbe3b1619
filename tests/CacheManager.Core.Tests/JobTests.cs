/*
 * Exercises each operation of a cache manager on the dictionary handle, built eagerly by the async
 * factory methods or lazily by the synchronous ones, and reads every result back through the Safe*
 * extensions as a user would; keys with and without a region are checked as separate entries, and
 * failures are checked both as exceptions and as false results.
 */
using System;
using System.Threading.Tasks;
using CacheManager.Core;
using CacheManager.Core.Internal;
using Xunit;

namespace CacheManager.Core.Tests
{
    /// <summary>
    /// One test a job, through the factory and the Safe* extensions as a user calls them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// One dictionary handle named "memory" and no backplane; most tests build from this shared
        /// delegate.
        /// </summary>
        internal static Action<ConfigurationBuilderCachePart> Memory =
            settings => settings.WithHandle(typeof(AsyncDictionaryCacheHandle<>), "memory");

        [Fact]
        public async Task Build_IsInitializedOnFirstSafeCall()
        {
            // The synchronous Build returns the manager without initializing it; the first Safe
            // call below does that.
            var cache = AsyncCacheFactory.Build<int>("lazy", Memory);
            Assert.False(cache.IsInitialized);

            await cache.SafePutAsync("k", 1);

            Assert.True(cache.IsInitialized);
            Assert.Equal(1, await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task BuildAsync_ObjectTypedAndByType()
        {
            // The untyped overload yields a manager of object values, and the overloads taking a
            // Type return it as object, so it is cast to the closed interface; the synchronous one
            // stays uninitialized like the generic Build.
            var objects = await AsyncCacheFactory.BuildAsync(Memory);
            var byType = (IAsyncCacheManager<string>)await AsyncCacheFactory.BuildAsync(typeof(string), Memory);
            var lazyByType = (IAsyncCacheManager<int>)AsyncCacheFactory.Build(typeof(int), Memory);

            Assert.True(objects.IsInitialized);
            Assert.True(byType.IsInitialized);
            Assert.False(lazyByType.IsInitialized);
            await byType.SafePutAsync("k", "v");
            Assert.Equal("v", await byType.SafeGetAsync("k"));
        }

        [Fact]
        public async Task FromConfiguration_ReadsAppSettings()
        {
            // The test expects the "fromFile" entry to give items a sliding expiration by default,
            // since the put below sets none.
            var generic = await AsyncCacheFactory.FromConfigurationAsync<string>("fromFile");
            var byType = (IAsyncCacheManager<int>)await AsyncCacheFactory.FromConfigurationAsync(typeof(int), "inOtherSection", "otherSection");
            var lazy = AsyncCacheFactory.FromConfiguration<string>("fromFile");

            await generic.SafePutAsync("k", "v");
            await byType.SafePutAsync("k", 1);
            Assert.Equal(ExpirationMode.Sliding, (await generic.SafeGetCacheItemAsync("k")).ExpirationMode);
            Assert.Equal(1, await byType.SafeGetAsync("k"));
            Assert.False(lazy.IsInitialized);
        }

        [Fact]
        public async Task FromConfiguration_TakesConfigurationObject()
        {
            var part = new ConfigurationBuilderCachePart().WithHandle(typeof(AsyncDictionaryCacheHandle<>), "memory");

            // The configuration object from the builder is used as it is, and the name passed here
            // is expected to be written into it.
            var cache = await AsyncCacheFactory.FromConfigurationAsync<int>("named", part.Configuration);

            Assert.Equal("named", part.Configuration.Name);
            await cache.SafePutAsync("k", 3);
            Assert.Equal(3, await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task AddPutGetExistsRemove_WithAndWithoutRegion()
        {
            var cache = await AsyncCacheFactory.BuildAsync<string>(Memory);

            // The handle's dictionary is keyed by the pair of region and key, with a null region
            // for calls without one, so "k" and "k" in "region" are separate entries and only the
            // second add on the plain "k" fails.
            Assert.True(await cache.SafeAddAsync("k", "a"));
            Assert.False(await cache.SafeAddAsync("k", "b"));
            Assert.True(await cache.SafeAddAsync("k", "r", "region"));
            // Put overwrites whether or not the key exists, so "a" becomes "c".
            await cache.SafePutAsync("k", "c");

            Assert.Equal("c", await cache.SafeGetAsync("k"));
            Assert.Equal("r", await cache.SafeGetAsync("k", "region"));
            Assert.True(await cache.SafeExistsAsync("k", "region"));
            // Removing the region entry leaves the plain "k" in place.
            Assert.True(await cache.SafeRemoveAsync("k", "region"));
            Assert.False(await cache.SafeExistsAsync("k", "region"));
            Assert.True(await cache.SafeExistsAsync("k"));
            Assert.True(await cache.SafeRemoveAsync("k"));
            Assert.Null(await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task GetTyped_ConvertsTheValue()
        {
            var cache = await AsyncCacheFactory.BuildAsync(Memory);
            await cache.SafePutAsync("k", "42");
            await cache.SafePutAsync("k", 1.5, "region");

            // The typed get converts the stored object to the asked type: the string "42" to 42
            // and the double 1.5 to "1.5"; a missing key gives the type's default, 0, instead of
            // throwing.
            Assert.Equal(42, await cache.SafeGetAsync<int, object>("k"));
            Assert.Equal("1.5", await cache.SafeGetAsync<string, object>("k", "region"));
            Assert.Equal(0, await cache.SafeGetAsync<int, object>("missing"));
        }

        [Fact]
        public async Task ClearAndClearRegion()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);
            await cache.SafePutAsync("k", 1);
            await cache.SafePutAsync("k", 2, "a");
            await cache.SafePutAsync("k", 3, "b");

            // Clearing a region removes only entries whose region equals "a"; the null-region
            // entry and region "b" remain.
            await cache.SafeClearRegionAsync("a");

            Assert.False(await cache.SafeExistsAsync("k", "a"));
            Assert.Equal(3, await cache.SafeGetAsync("k", "b"));
            Assert.Equal(1, await cache.SafeGetAsync("k"));

            await cache.SafeClearAsync();

            Assert.False(await cache.SafeExistsAsync("k"));
            Assert.False(await cache.SafeExistsAsync("k", "b"));
        }

        [Fact]
        public async Task AddOrUpdate_AddsThenUpdates()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);

            // For a missing key the add value 1 is stored and returned; once it exists the
            // function runs instead, 1 + 1 = 2.
            Assert.Equal(1, await cache.SafeAddOrUpdateAsync("k", 1, v => Task.FromResult(v + 1)));
            Assert.Equal(2, await cache.SafeAddOrUpdateAsync("k", 1, v => Task.FromResult(v + 1)));
            // The region entry is separate and missing, so 10 is added as is and the plain "k"
            // stays 2.
            Assert.Equal(10, await cache.SafeAddOrUpdateAsync("k", "region", 10, v => Task.FromResult(v + 1), 3));
            Assert.Equal(2, await cache.SafeGetAsync("k"));
        }

        [Fact]
        public async Task GetOrAdd_RunsTheFactoryOnlyForAMissingKey()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);
            var calls = 0;
            // The factory counts its calls, so the final check shows it ran once: only the first
            // call found "k" missing, and the region entry took the plain value 5.
            Func<string, Task<int>> factory = key => Task.FromResult(++calls);

            Assert.Equal(1, await cache.SafeGetOrAddAsync("k", factory));
            Assert.Equal(1, await cache.SafeGetOrAddAsync("k", factory));
            Assert.Equal(5, await cache.SafeGetOrAddAsync("k", "region", 5));
            Assert.Equal(1, calls);
        }

        [Fact]
        public async Task TryGetOrAdd_AnswersFalseWhereTheFactoryGivesNull()
        {
            var cache = await AsyncCacheFactory.BuildAsync<string>(Memory);

            Assert.Equal((true, "v"), await cache.SafeTryGetOrAddAsync("k", key => Task.FromResult("v")));
            // A factory returning null stores nothing: the Try form answers false with a null
            // value, and the plain form, still finding "other" missing, throws.
            Assert.Equal((false, null), await cache.SafeTryGetOrAddAsync("other", key => Task.FromResult<string>(null)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => cache.SafeGetOrAddAsync("other", key => Task.FromResult<string>(null)));
        }

        [Fact]
        public async Task Update_ChangesTheStoredValueAndThrowsForAMissingKey()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);
            await cache.SafePutAsync("k", 1);

            // The update function gets the stored 1, and its result 2 is both returned and stored.
            Assert.Equal(2, await cache.SafeUpdateAsync("k", v => Task.FromResult(v + 1)));
            Assert.Equal(2, await cache.SafeGetAsync("k"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => cache.SafeUpdateAsync("missing", v => Task.FromResult(v)));
        }

        [Fact]
        public async Task TryUpdate_AnswersFalseForAMissingKeyOrANullValue()
        {
            var cache = await AsyncCacheFactory.BuildAsync<string>(Memory);
            await cache.SafePutAsync("k", "a", "region");

            Assert.Equal((true, "ab"), await cache.SafeTryUpdateAsync("k", "region", v => Task.FromResult(v + "b")));
            // A null result from the function leaves "ab" stored, as the last check confirms; the
            // next call fails because "k" exists only in "region".
            Assert.Equal((false, null), await cache.SafeTryUpdateAsync("k", "region", v => Task.FromResult<string>(null)));
            Assert.Equal((false, null), await cache.SafeTryUpdateAsync("k", v => Task.FromResult(v)));
            Assert.Equal("ab", await cache.SafeGetAsync("k", "region"));
        }

        [Fact]
        public async Task Expire_SetsModeAndTimeoutAndRemoveExpirationClearsThem()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);
            await cache.SafePutAsync("k", 1);

            // One hour ahead is expected to read back as an absolute timeout of a little under an
            // hour, so the test accepts 59 minutes up to one hour.
            await cache.SafeExpireAsync("k", DateTimeOffset.UtcNow.AddHours(1));
            var absolute = await cache.SafeGetCacheItemAsync("k");
            // A TimeSpan switches the same item to sliding expiration with exactly that timeout.
            await cache.SafeExpireAsync("k", TimeSpan.FromMinutes(5));
            var sliding = await cache.SafeGetCacheItemAsync("k");
            // Mode None is never treated as expired by the dictionary handle.
            await cache.SafeRemoveExpirationAsync("k");
            var none = await cache.SafeGetCacheItemAsync("k");
            // Expiring a missing key neither throws nor creates it, as the last check shows.
            await cache.SafeExpireAsync("missing", ExpirationMode.Sliding, TimeSpan.FromMinutes(1));

            Assert.Equal(ExpirationMode.Absolute, absolute.ExpirationMode);
            Assert.InRange(absolute.ExpirationTimeout, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
            Assert.Equal((ExpirationMode.Sliding, TimeSpan.FromMinutes(5)), (sliding.ExpirationMode, sliding.ExpirationTimeout));
            Assert.Equal(ExpirationMode.None, none.ExpirationMode);
            Assert.False(await cache.SafeExistsAsync("missing"));
        }

        [Fact]
        public async Task Dispose_EndsTheCache()
        {
            var cache = await AsyncCacheFactory.BuildAsync<int>(Memory);
            var asyncDisposed = await AsyncCacheFactory.BuildAsync<int>(Memory);

            cache.Dispose();
            await asyncDisposed.DisposeAsync();

            // Both ways of disposing are expected to end the manager, so later Safe calls throw
            // ObjectDisposedException instead of initializing again.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => cache.SafeGetAsync("k"));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => asyncDisposed.SafePutAsync("k", 1));
        }
    }
}
