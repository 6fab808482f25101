using SydeVia.Wattle3.Caching.Interfaces;
using static SydeVia.Wattle3.Caching.MemoryCacheSettings;

namespace SydeVia.Wattle3.Caching.Tests.Support;

/// <summary>
/// Builds settings and caches the way a caller does, and waits for work done on the thread pool.
/// </summary>
public static class Caches
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static MemoryCacheSettings Settings(
        bool enabled = true,
        ExpirationTimeoutMode mode = ExpirationTimeoutMode.Absolute,
        long? maxItems = null,
        FoundBehaviorMode found = FoundBehaviorMode.Keep,
        bool activeExpired = false,
        TimeSpan? pollingInterval = null) => new()
    {
        Enabled = new(enabled),
        PollingInterval = pollingInterval is null ? null : new(pollingInterval),
        MaxItems = maxItems is null ? null : new(maxItems.Value),
        FillFactor = new(80),
        ActiveExpired = new(activeExpired),
        ExpirationMode = new(mode),
        ExpirationTimeout = new(Timeout),
        FoundBehavior = new(found),
    };

    /// <summary>
    /// One cache of each base class: Slim, Self, Binary or Policy.
    /// </summary>
    public static IMemoryCacheSlim<Item, int> Create(string kind, MemoryCacheSettings settings, TestClock clock) => kind switch
    {
        "Slim" => new TestSlimCache<Item>(clock, settings),
        "Self" => new TestSelfCache(clock, settings),
        "Binary" => new TestBinaryCache(clock, settings),
        "Policy" => new TestPolicyCache(clock, settings, new TestLocksPool()),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static ISnapShotInfrastructureMonitorMemoryCache Snap(IMemoryCacheSlim<Item, int> cache) => cache.InfrastructureMonitor.GetSnapShot();

    /// <summary>
    /// Polls until the condition holds, five seconds at most.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }
            Thread.Sleep(10);
        }
        return true;
    }
}
