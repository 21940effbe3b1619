/*
 * Builds two caches, one from code settings and one from a configuration entry, and runs puts,
 * gets, add-or-update, get-or-add and removals against each, printing what every call returns.
 */
using CacheManager.Core;
using CacheManager.Core.Internal;

// A cache built from settings: one in-memory layer whose items expire ten minutes after they are set.
using var counters = await AsyncCacheFactory.BuildAsync<int>("counters", settings => settings
    .WithHandle(typeof(AsyncDictionaryCacheHandle<>), "memory")
    .WithExpiration(ExpirationMode.Absolute, TimeSpan.FromMinutes(10)));

await counters.SafePutAsync("visits", 1);
Console.WriteLine($"counters: get visits = {await counters.SafeGetAsync("visits")}");
// The update callback adds one to whatever value it receives.
Console.WriteLine($"counters: add-or-update visits = {await counters.SafeAddOrUpdateAsync("visits", 1, v => Task.FromResult(v + 1))}");
Console.WriteLine($"counters: get-or-add likes = {await counters.SafeGetOrAddAsync("likes", _ => Task.FromResult(7))}");
// The interpolated parts are awaited left to right, so the existence check runs only after the
// removal has finished.
Console.WriteLine($"counters: remove visits = {await counters.SafeRemoveAsync("visits")}, exists = {await counters.SafeExistsAsync("visits")}");

// A cache from the "greetings" entry of appsettings.json, beside this program.
using var greetings = await AsyncCacheFactory.FromConfigurationAsync<string>("greetings");

await greetings.SafePutAsync("en", "hello");
Console.WriteLine($"greetings: get en = {await greetings.SafeGetAsync("en")}");
Console.WriteLine($"greetings: add-or-update en = {await greetings.SafeAddOrUpdateAsync("en", "hi", v => Task.FromResult(v + " world"))}");
Console.WriteLine($"greetings: get-or-add fr = {await greetings.SafeGetOrAddAsync("fr", "bonjour")}");
// The ?? prints a placeholder when the get returns null, and the get runs only after the removal,
// as parts are awaited left to right.
Console.WriteLine($"greetings: remove fr = {await greetings.SafeRemoveAsync("fr")}, get fr = {await greetings.SafeGetAsync("fr") ?? "(none)"}");
