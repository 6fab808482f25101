/*
 * Takes each cache base class through its main job with the test wrappers: keyed storage, identity
 * keying, serialization round trips, the update-policy cache with a hot objects cache, settings,
 * active expiry and monitor snapshots. Tests that share one TestClock make expiry depend only on
 * Advance calls. The Policy tests pass a TestSlimCache of MemoryEntry as the hot cache, and they
 * expect the exact added instance back while the stored bytes still match.
 */
using SydeVia.Wattle3.Caching.Tests.Support;
using SydeVia.Wattle3.Infrastructures.Monitors;
using static SydeVia.Wattle3.Caching.MemoryCacheSettings;
using Keys = SydeVia.Wattle3.Infrastructures.Monitors.WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache;

namespace SydeVia.Wattle3.Caching.Tests;

/// <summary>
/// One test for each job of the library, through the base classes as a caller derives them.
/// </summary>
public class JobTests
{
    private static readonly Item Anna = new(1, "Anna");

    /// <summary>
    /// The keyed cache holds the instance itself, so TryGet returns the same reference. Dispose is
    /// called by hand so that Enabled can be checked before and after it.
    /// </summary>
    [Fact]
    public void KeyedCache_AddTryGetExistsRemove_AndDisposeTurnsItOff()
    {
        var cache = new TestSlimCache<Item>(new TestClock(), Caches.Settings());

        cache.Add(1, Anna);

        Assert.True(cache.TryGet(1, out var found));
        Assert.Same(Anna, found);
        Assert.True(cache.Exists(1));
        Assert.Equal(1, cache.Count);
        cache.Remove(1);
        Assert.False(cache.Exists(1));
        Assert.Equal(0, cache.Count);
        Assert.True(cache.Enabled);
        cache.Dispose();
        Assert.False(cache.Enabled);
    }

    /// <summary>
    /// Add without a key uses DoGetIdentity, so both items go under identity 1. The second replaces
    /// the first, leaving Count at 1.
    /// </summary>
    [Fact]
    public void SelfIdentifyingCache_KeysByIdentity_AndSameIdentityReplaces()
    {
        using var cache = new TestSelfCache(new TestClock(), Caches.Settings());
        var boris = new Item(1, "Boris");

        cache.Add(Anna);
        cache.Add(boris);

        Assert.Equal(1, cache.Count);
        Assert.True(cache.TryGet(1, out var found));
        Assert.Same(boris, found);
    }

    /// <summary>
    /// The Binary cache keeps only JSON bytes, so TryGet deserializes a new record. The result is
    /// not the same reference, but it is equal under record value equality.
    /// </summary>
    [Fact]
    public void SerializedCache_HandsBackANewInstanceWithTheSameContent()
    {
        using var cache = new TestBinaryCache(new TestClock(), Caches.Settings());

        cache.Add(1, Anna);

        Assert.True(cache.TryGet(1, out var found));
        Assert.NotSame(Anna, found);
        Assert.Equal(Anna, found);
    }

    /// <summary>
    /// While Select returns Existing, the second add is declined and counted as not added, and the
    /// original instance is still served. Remove marks identity 1 as suspect. While the mark lives,
    /// reads and a new add are not served, and each refused read counts in CountNotFoundAsSuspect.
    /// The short constructor sets the mark to 1 second, so advancing 2 seconds ends it and drops
    /// the bytes stored under it. After that, a fresh add is served again.
    /// </summary>
    [Fact]
    public void UpdatePolicyCache_SuspectAfterRemove_SelectObject_AndHotInstance()
    {
        var clock = new TestClock();
        var hot = new TestSlimCache<MemoryEntry<Item>>(clock, Caches.Settings());
        using var cache = new TestPolicyCache(clock, Caches.Settings(), new TestLocksPool(), hot);

        cache.Add(Anna);
        Assert.True(cache.TryGet(1, out var found));
        Assert.Same(Anna, found);

        var boris = new Item(1, "Boris");
        cache.Select = (_, _) => MemoryCacheSelectObjectResult.Existing;
        cache.Add(boris);
        Assert.True(cache.TryGet(1, out found));
        Assert.Same(Anna, found);
        Assert.Equal(1, cache.InfrastructureMonitor.GetSnapShot().CountNotAdded);

        cache.Remove(1);
        Assert.False(cache.TryGet(1, out _));
        Assert.Equal(1, cache.InfrastructureMonitor.GetSnapShot().CountNotFoundAsSuspect);
        // An add while the mark lives is not served, and the mark's expiry drops its bytes.
        cache.Add(boris);
        Assert.False(cache.TryGet(1, out _));
        Assert.Equal(2, cache.InfrastructureMonitor.GetSnapShot().CountNotFoundAsSuspect);
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.True(Caches.WaitUntil(() => cache.Count == 0));
        cache.Add(Anna);
        Assert.True(cache.TryGet(1, out found));
        Assert.Same(Anna, found);
    }

    /// <summary>
    /// Checks each setting on the keyed cache with one shared clock. A disabled cache stores
    /// nothing and counts the add as not added. maxItems 2 keeps at most two of three items.
    /// </summary>
    [Fact]
    public void Settings_DisabledMaxItemsExpiryAndFoundBehavior()
    {
        var clock = new TestClock();
        using var disabled = new TestSlimCache<Item>(clock, Caches.Settings(enabled: false));
        disabled.Add(1, Anna);
        Assert.False(disabled.TryGet(1, out _));
        Assert.Equal(0, disabled.Count);
        Assert.Equal(1, disabled.InfrastructureMonitor.GetSnapShot().CountNotAdded);

        using var capped = new TestSlimCache<Item>(clock, Caches.Settings(maxItems: 2));
        for (var id = 1; id <= 3; id++)
        {
            capped.Add(id, new Item(id, "x"));
        }
        Assert.True(capped.Count <= 2);

        // Absolute expiry holds until one tick before Timeout and ends one tick after it. The
        // sliding cache below survives two reads 0.9 Timeout apart, 1.8 Timeouts in all, then
        // expires after a full Timeout with no read.
        using var absolute = new TestSlimCache<Item>(clock, Caches.Settings());
        absolute.Add(1, Anna);
        clock.Advance(Caches.Timeout - TimeSpan.FromTicks(1));
        Assert.True(absolute.TryGet(1, out _));
        clock.Advance(TimeSpan.FromTicks(2));
        Assert.False(absolute.TryGet(1, out _));

        using var sliding = new TestSlimCache<Item>(clock, Caches.Settings(mode: ExpirationTimeoutMode.Sliding));
        sliding.Add(1, Anna);
        clock.Advance(Caches.Timeout * 0.9);
        Assert.True(sliding.TryGet(1, out _));
        clock.Advance(Caches.Timeout * 0.9);
        Assert.True(sliding.TryGet(1, out _));
        clock.Advance(Caches.Timeout);
        Assert.False(sliding.TryGet(1, out _));

        // In Remove mode, Exists keeps the item, the first TryGet hands it out once, and that
        // removal counts in CountRemove.
        using var once = new TestSlimCache<Item>(clock, Caches.Settings(found: FoundBehaviorMode.Remove));
        once.Add(1, Anna);
        Assert.True(once.Exists(1));
        Assert.True(once.TryGet(1, out _));
        Assert.False(once.TryGet(1, out _));
        Assert.Equal(1, once.InfrastructureMonitor.GetSnapShot().CountRemove);
    }

    /// <summary>
    /// With ActiveExpired on and a 50 ms polling interval, a background scan removes the expired
    /// item with no call on the cache. CountFind staying 0 shows that no lookup drove the removal.
    /// Waiting for two scans beyond the starting count shows the scanning goes on after the
    /// removal.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void ActiveExpiry_RemovesExpiredItemsWithNoCallOnTheCache(string kind)
    {
        var clock = new TestClock();
        using var cache = Caches.Create(kind, Caches.Settings(activeExpired: true, pollingInterval: TimeSpan.FromMilliseconds(50)), clock);
        cache.Add(1, Anna);
        var scans = Caches.Snap(cache).CountActiveStartScanForExpiredItems;

        clock.Advance(Caches.Timeout + TimeSpan.FromSeconds(1));

        Assert.True(Caches.WaitUntil(() => cache.Count == 0 && Caches.Snap(cache).CountRemovedAsExpired == 1));
        Assert.True(Caches.WaitUntil(() => Caches.Snap(cache).CountActiveStartScanForExpiredItems >= scans + 2));
        Assert.Equal(0, Caches.Snap(cache).CountFind);
    }

    /// <summary>
    /// The clock moves 3 minutes after construction, so Uptime is exactly 3 minutes on the caller's
    /// clock. One add, two finds (one hit, one miss) and one remove leave Count at 0, and the
    /// remove marks identity 1 as suspect. Values, keyed by the well-known names, holds the same
    /// numbers, and the very same TimeAdded object. The pool's monitor is among the sub-monitors,
    /// and the hot cache's monitor is exposed on its own.
    /// </summary>
    [Fact]
    public void Monitoring_SnapshotCarriesCountersTimingsAndSubMonitors()
    {
        var clock = new TestClock();
        var pool = new TestLocksPool();
        var hot = new TestSlimCache<MemoryEntry<Item>>(clock, Caches.Settings());
        using var cache = new TestPolicyCache(clock, Caches.Settings(maxItems: 100), pool, hot);
        clock.Advance(TimeSpan.FromMinutes(3));

        cache.Add(Anna);
        cache.TryGet(1, out _);
        cache.TryGet(2, out _);
        cache.Remove(1);
        var snapShot = cache.InfrastructureMonitor.GetSnapShot();

        Assert.Equal(TimeSpan.FromMinutes(3), snapShot.Uptime);
        Assert.Equal((0L, 1L, 1L, 2L, 1L, 1L, 1L), (snapShot.Count, snapShot.CountAdd, snapShot.CountAdded, snapShot.CountFind, snapShot.CountFound, snapShot.CountNotFound, snapShot.CountRemove));
        Assert.Equal(1, snapShot.CountSuspectIdentities);
        Assert.Equal(1, snapShot.TimeAdded.Count);
        Assert.Contains("Максимальное количество элементов: 100", snapShot.Settings);
        Assert.Equal(snapShot.CountAdd, snapShot.Values[Keys.CountAdd]);
        Assert.Same(snapShot.TimeAdded, snapShot.Values[Keys.TimeAdded]);
        Assert.Contains(pool.InfrastructureMonitor, cache.InfrastructureMonitor.SubMonitors);
        Assert.Same(hot.InfrastructureMonitor, cache.InfrastructureMonitor.InfrastructureMonitorHotCache);
    }
}
