/*
 * Tests the update-policy cache's extra paths: suspect identities from expiry and from lock
 * failures, the object-selection delegate, and the hot objects cache. Both items share identity 1,
 * so every add after the first meets stored bytes. The 2-second Advance calls outlast the 1-second
 * suspect timeout set by TestPolicyCache's short constructor.
 */
using System.Text.Json;
using SydeVia.Wattle3.Caching.Tests.Support;
using static SydeVia.Wattle3.Caching.MemoryCacheSettings;

namespace SydeVia.Wattle3.Caching.Tests;

/// <summary>
/// Suspect identities, object selection, the lock pool and the hot objects cache of the update-policy cache.
/// </summary>
public class UpdatePolicyTests
{
    private static readonly Item Anna = new(1, "Anna");
    private static readonly Item Boris = new(1, "Boris");

    /// <summary>
    /// Advancing past Timeout expires the first item without removing it. While the mark lives,
    /// Count is 1 but reads are refused as suspect, so the new bytes are held and not served.
    /// Advancing 2 seconds outlasts the 1-second mark, and the bytes are dropped.
    /// </summary>
    [Fact]
    public void ExpiredIdentity_BecomesSuspect_AndTheMarksExpiryDropsTheBytesStoredUnderIt()
    {
        var clock = new TestClock();
        using var cache = new TestPolicyCache(clock, Caches.Settings(), new TestLocksPool());
        cache.Add(Anna);
        clock.Advance(Caches.Timeout + TimeSpan.FromSeconds(1));

        // The add finds the expired entry, which marks the identity, and stores the new bytes.
        cache.Add(Boris);

        Assert.True(Caches.WaitUntil(() => cache.InfrastructureMonitor.GetSnapShot().CountSuspectIdentities == 1));
        Assert.False(cache.TryGet(1, out _));
        Assert.Equal(1, cache.InfrastructureMonitor.GetSnapShot().CountNotFoundAsSuspect);
        Assert.Equal(1, cache.Count);
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.True(Caches.WaitUntil(() => cache.Count == 0));
    }

    /// <summary>
    /// Select receives the stored bytes, which deserialize to the first item, and New replaces
    /// them. RemoveExisting drops the stored bytes without adding, so the cache is empty and the
    /// add counts once as not added. A result cast from a plain integer is not handled, and Add
    /// throws InvalidOperationException.
    /// </summary>
    [Fact]
    public void SelectObject_NewReplaces_RemoveExistingLeavesNothing_UnknownThrows()
    {
        using var cache = new TestPolicyCache(new TestClock(), Caches.Settings(), new TestLocksPool());
        cache.Add(Anna);
        byte[] stored = null;
        cache.Select = (data, _) =>
        {
            stored = data;
            return MemoryCacheSelectObjectResult.New;
        };

        cache.Add(Boris);
        Assert.Equal(Anna, JsonSerializer.Deserialize<Item>(stored));
        Assert.True(cache.TryGet(1, out var found));
        Assert.Equal(Boris, found);

        cache.Select = (_, _) => MemoryCacheSelectObjectResult.RemoveExisting;
        cache.Add(Anna);
        Assert.False(cache.Exists(1));
        Assert.Equal(0, cache.Count);
        Assert.Equal(1, cache.InfrastructureMonitor.GetSnapShot().CountNotAdded);

        cache.Add(Anna);
        cache.Select = (_, _) => (MemoryCacheSelectObjectResult)42;
        Assert.Throws<InvalidOperationException>(() => cache.Add(Boris));
        // The lock is released on the way out, so the next add goes through.
        cache.Select = (_, _) => MemoryCacheSelectObjectResult.New;
        cache.Add(Boris);
        Assert.True(cache.TryGet(1, out found));
        Assert.Equal(Boris, found);
    }

    /// <summary>
    /// The test takes identity 1's semaphore from the same pool, so the cache's TryEnter fails. The
    /// add counts in CountNotAddedByLock with one timing, the identity is marked suspect, and the
    /// stored first item is dropped, leaving the cache empty. Disposing the held lock at the end of
    /// the block releases it.
    /// </summary>
    [Fact]
    public void LockHeldByAnotherCaller_AddIsNotAdded_IdentityMarked_BytesDropped()
    {
        var pool = new TestLocksPool();
        using var cache = new TestPolicyCache(new TestClock(), Caches.Settings(), pool);
        cache.Add(Anna);

        using (var held = pool.GetLock(1))
        {
            Assert.True(held.TryEnter());
            cache.Add(Boris);
        }

        var snapShot = cache.InfrastructureMonitor.GetSnapShot();
        Assert.Equal((1L, 1L, 1L), (snapShot.CountNotAddedByLock, snapShot.TimeNotAddedByLock.Count, snapShot.CountSuspectIdentities));
        Assert.Equal(0, cache.Count);
        Assert.False(cache.TryGet(1, out _));
    }

    /// <summary>
    /// The hot entry is overwritten by hand with the second item and its bytes, which differ from
    /// the stored ones. TryGet must skip that entry and return a deserialized first item, and then
    /// return the very same instance on the next read. In Remove mode, the read hands out the added
    /// instance and its hot entry goes with it.
    /// </summary>
    [Fact]
    public void HotCopy_NotHandedOutWhenItsBytesAreNotTheStoredOnes_AndDroppedInRemoveMode()
    {
        var clock = new TestClock();
        var hot = new TestSlimCache<MemoryEntry<Item>>(clock, Caches.Settings());
        using var cache = new TestPolicyCache(clock, Caches.Settings(), new TestLocksPool(), hot);
        cache.Add(Anna);

        hot.Add(1, new MemoryEntry<Item>(Boris, JsonSerializer.SerializeToUtf8Bytes(Boris)));
        Assert.True(cache.TryGet(1, out var found));
        Assert.Equal(Anna, found);
        Assert.True(cache.TryGet(1, out var again));
        Assert.Same(found, again);

        var onceHot = new TestSlimCache<MemoryEntry<Item>>(clock, Caches.Settings());
        using var once = new TestPolicyCache(clock, Caches.Settings(found: FoundBehaviorMode.Remove), new TestLocksPool(), onceHot);
        once.Add(Anna);
        Assert.True(once.TryGet(1, out found));
        Assert.Same(Anna, found);
        Assert.Equal(0, onceHot.Count);
        Assert.False(once.TryGet(1, out _));
    }
}
