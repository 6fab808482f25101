/*
 * Moves a TestClock, passed in as the time service, to test expiry limits on the serializing
 * Binary and Policy caches, and on the Slim cache for expiry counting. Time passes only when a
 * test calls Advance, so a limit can be tested one tick on either side. Caches.WaitUntil polls for
 * removals that may finish later.
 */
using SydeVia.Wattle3.Caching.Tests.Support;
using static SydeVia.Wattle3.Caching.MemoryCacheSettings;

namespace SydeVia.Wattle3.Caching.Tests;

/// <summary>
/// Expiry on the caller's clock, what counts as expired, and remove-on-read, in the serializing
/// caches (the keyed cache is covered by the settings job).
/// </summary>
public class ExpiryTests
{
    private static readonly Item Anna = new(1, "Anna");
    private static readonly TimeSpan Tick = TimeSpan.FromTicks(1);

    /// <summary>
    /// Absolute expiry: three reads, each a quarter of Timeout apart, do not extend the item's
    /// life. One more quarter minus a tick leaves the item one tick short of 10 minutes, so it
    /// still exists. Two more ticks put it one tick past, and TryGet misses.
    /// </summary>
    [Theory]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void Absolute_FoundJustBeforeTheTimeout_GoneJustAfter_HoweverOftenRead(string kind)
    {
        var clock = new TestClock();
        using var cache = Caches.Create(kind, Caches.Settings(), clock);
        cache.Add(1, Anna);

        for (var i = 0; i < 3; i++)
        {
            clock.Advance(Caches.Timeout / 4);
            Assert.True(cache.TryGet(1, out _));
        }
        clock.Advance(Caches.Timeout / 4 - Tick);
        Assert.True(cache.Exists(1));
        clock.Advance(Tick * 2);
        Assert.False(cache.TryGet(1, out _));
    }

    /// <summary>
    /// Sliding expiry: each read, coming one tick before Timeout, renews the item, so it lives
    /// about three Timeouts in all. A gap of Timeout plus one tick after the last read expires it.
    /// </summary>
    [Theory]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void Sliding_EachReadRenewsTheItem(string kind)
    {
        var clock = new TestClock();
        using var cache = Caches.Create(kind, Caches.Settings(mode: ExpirationTimeoutMode.Sliding), clock);
        cache.Add(1, Anna);

        for (var i = 0; i < 3; i++)
        {
            clock.Advance(Caches.Timeout - Tick);
            Assert.True(cache.TryGet(1, out _));
        }
        clock.Advance(Caches.Timeout + Tick);
        Assert.False(cache.TryGet(1, out _));
    }

    /// <summary>
    /// Replacing and removing item 1 must not raise CountRemovedAsExpired. With maxItems 2, adding
    /// items 2 to 4 forces at least one capacity eviction, and that eviction is counted as expired.
    /// Once the clock passes Timeout, reads expire the rest, for exactly 3 in all. The sleep then
    /// checks that the count does not keep climbing.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void RemovedAsExpired_CountsExpiryAndCapacity_NotRemoveOrReplacement(string kind)
    {
        var clock = new TestClock();
        using var cache = Caches.Create(kind, Caches.Settings(maxItems: 2), clock);
        cache.Add(1, Anna);
        cache.Add(1, new Item(1, "Boris"));
        cache.Remove(1);

        for (var id = 2; id <= 4; id++)
        {
            cache.Add(id, new Item(id, "x"));
        }
        // The third item is over capacity; every item leaves once, by capacity or by expiry.
        Assert.True(Caches.WaitUntil(() => Caches.Snap(cache).CountRemovedAsExpired >= 1));
        Assert.True(cache.Count <= 2);
        clock.Advance(Caches.Timeout + Tick);
        for (var id = 2; id <= 4; id++)
        {
            cache.TryGet(id, out _);
        }

        Assert.True(Caches.WaitUntil(() => cache.Count == 0 && Caches.Snap(cache).CountRemovedAsExpired == 3));
        Thread.Sleep(100);
        Assert.Equal(3, Caches.Snap(cache).CountRemovedAsExpired);
    }

    /// <summary>
    /// In Remove mode, Exists leaves the item in place. The first TryGet hands the item out and
    /// removes it, and that removal counts once in CountRemove.
    /// </summary>
    [Theory]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void FoundBehaviorRemove_HandsOutOnce_ExistsDoesNotRemove(string kind)
    {
        using var cache = Caches.Create(kind, Caches.Settings(found: FoundBehaviorMode.Remove), new TestClock());
        cache.Add(1, Anna);

        Assert.True(cache.Exists(1));
        Assert.True(cache.Exists(1));
        Assert.True(cache.TryGet(1, out var found));
        Assert.Equal(Anna, found);
        Assert.False(cache.TryGet(1, out _));

        Assert.Equal(1, Caches.Snap(cache).CountRemove);
        Assert.Equal(0, cache.Count);
    }
}
