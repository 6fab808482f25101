/*
 * Builds one time service, one exception policy and one settings object, all shared. It then runs
 * the same sequence on four kinds of cache: add two persons, get one, remove the other, and print
 * the monitor snapshot. Each cache is disposed when its run ends.
 */
using Example;
using SydeVia.Wattle3.Caching;
using SydeVia.Wattle3.Caching.Interfaces;

var timeService = new SystemTimeService();
var exceptionPolicy = new ConsoleExceptionPolicy();
var settings = new MemoryCacheSettings
{
    Enabled = new(true),
    MaxItems = new(1000),
    FillFactor = new(80),
    ActiveExpired = new(false),
    ExpirationMode = new(MemoryCacheSettings.ExpirationTimeoutMode.Absolute),
    ExpirationTimeout = new(TimeSpan.FromMinutes(5)),
    FoundBehavior = new(MemoryCacheSettings.FoundBehaviorMode.Keep),
};

Run("BaseMemoryCacheSlim", new KeyedCache<Person>(timeService, settings, exceptionPolicy, "persons by id"));
Run("BaseMemoryCache", new PersonCache(timeService, settings, exceptionPolicy));
Run("BaseMemoryCacheSlimBinary", new SerializedPersonCache(timeService, settings, exceptionPolicy));
// The hot-objects cache is a keyed cache of MemoryEntry wrappers handed to PolicyPersonCache. Run
// disposes only the cache it receives.
var hotObjects = new KeyedCache<MemoryEntry<Person>>(timeService, settings, exceptionPolicy, "hot persons");
Run("BaseMemoryCacheWithUpdatePolicy", new PolicyPersonCache(timeService, settings, new LocksPool<int>(), exceptionPolicy, hotObjects));

static void Run(string title, IMemoryCacheSlim<Person, int> cache)
{
    // The using block disposes the cache even if a step throws.
    using (cache)
    {
        Console.WriteLine($"== {title}");
        foreach (var person in new[] { new Person(1, "Anna"), new Person(2, "Boris") })
        {
            // Caches that derive the identity themselves take the person alone. The others need
            // the Id passed as the key.
            if (cache is IMemoryCache<Person, int> selfIdentifying)
            {
                selfIdentifying.Add(person);
            }
            else
            {
                cache.Add(person.Id, person);
            }
        }
        Console.WriteLine($"TryGet(1): {(cache.TryGet(1, out var found) ? found : "not found")}");
        cache.Remove(2);
        // The out variable found from the first TryGet is reused here.
        Console.WriteLine($"TryGet(2) after Remove(2): {(cache.TryGet(2, out found) ? found : "not found")}");

        var snapShot = cache.InfrastructureMonitor.GetSnapShot();
        Console.WriteLine($"Count {snapShot.Count}, CountAdd {snapShot.CountAdd}, CountFound {snapShot.CountFound}, CountNotFound {snapShot.CountNotFound}, CountRemove {snapShot.CountRemove}");
        // The suspect count is printed only when the snapshot implements the update-policy
        // interface.
        if (snapShot is ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy policy)
        {
            Console.WriteLine($"CountNotFoundAsSuspect {policy.CountNotFoundAsSuspect}");
        }
        Console.WriteLine(snapShot.Settings);
    }
}
