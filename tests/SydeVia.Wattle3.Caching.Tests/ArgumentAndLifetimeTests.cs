/*
 * Runs each cache kind from Caches.Create through three paths: a cache whose settings are
 * disabled, null arguments or out-of-range values, and Dispose followed by another add. Every
 * assertion reads the monitor snapshot through Caches.Snap, so the tests check counters rather
 * than internal state. Each theory runs once per kind string.
 */
using SydeVia.Wattle3.Caching.Interfaces;
using SydeVia.Wattle3.Caching.Tests.Support;

namespace SydeVia.Wattle3.Caching.Tests;

/// <summary>
/// Disabled caches, argument errors and Dispose, through each base class.
/// </summary>
public class ArgumentAndLifetimeTests
{
    private static readonly Item Anna = new(1, "Anna");

    /// <summary>
    /// With Enabled false, every add is expected to count as not added, and every lookup as not
    /// found. TryGet and Exists make the two finds; Remove is not expected to count as a find.
    /// Kinds that implement IMemoryCache add twice and the others add once, so CountAdd is only
    /// asserted to be positive.
    /// </summary>
    [Theory]
    [InlineData("Self")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void DisabledCache_CountsEveryCallAsANoOp(string kind)
    {
        using var cache = Caches.Create(kind, Caches.Settings(enabled: false), new TestClock());

        cache.Add(1, Anna);
        (cache as IMemoryCache<Item, int>)?.Add(Anna);
        cache.TryGet(1, out _);
        cache.Exists(1);
        cache.Remove(1);

        var snapShot = Caches.Snap(cache);
        Assert.True(snapShot.CountAdd > 0);
        Assert.Equal(snapShot.CountAdd, snapShot.CountNotAdded);
        Assert.Equal(2, snapShot.CountFind);
        Assert.Equal(snapShot.CountFind, snapShot.CountNotFound);
        Assert.Equal(0, cache.Count);
        Assert.False(snapShot.Enabled);
        // The settings text is expected to shrink to the fixed disabled message instead of listing
        // limits.
        Assert.Equal("Отключено.", snapShot.Settings);
    }

    /// <summary>
    /// A null instance must throw ArgumentNullException naming instance before any counter moves,
    /// so CountAdd and CountNotAdded both stay 0. The identity overload is checked too, where the
    /// kind has it.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Self")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void NullInstance_ThrowsAndMovesNoCounter(string kind)
    {
        using var cache = Caches.Create(kind, Caches.Settings(), new TestClock());

        Assert.Throws<ArgumentNullException>("instance", () => cache.Add(1, null));
        if (cache is IMemoryCache<Item, int> selfIdentifying)
        {
            Assert.Throws<ArgumentNullException>("instance", () => selfIdentifying.Add(null));
        }

        Assert.Equal(0, Caches.Snap(cache).CountAdd);
        Assert.Equal(0, Caches.Snap(cache).CountNotAdded);
    }

    /// <summary>
    /// Each dictionary key is the parameter name the ArgumentNullException must carry. Each value
    /// lists the Slim, Binary and Policy constructors with just that argument null; only the Policy
    /// cache takes a lock pool.
    /// </summary>
    [Fact]
    public void Constructors_RejectMissingServicesAndOutOfRangeValues()
    {
        var clock = new TestClock();
        var settings = Caches.Settings();
        var policy = new RecordingExceptionPolicy();
        var pool = new TestLocksPool();
        var nullArguments = new Dictionary<string, Action[]>
        {
            ["timeService"] = [() => new TestSlimCache<Item>(null, settings), () => new TestBinaryCache(null, settings), () => new TestPolicyCache(null, settings, pool)],
            ["settings"] = [() => new TestSlimCache<Item>(clock, null), () => new TestBinaryCache(clock, null), () => new TestPolicyCache(clock, null, pool)],
            ["name"] = [() => new TestSlimCache<Item>(clock, settings, null, "d", policy), () => new TestBinaryCache(clock, settings, null, "d", policy), () => new TestPolicyCache(clock, settings, null, "d", pool, policy, 1, null)],
            ["description"] = [() => new TestSlimCache<Item>(clock, settings, "n", null, policy), () => new TestBinaryCache(clock, settings, "n", null, policy), () => new TestPolicyCache(clock, settings, "n", null, pool, policy, 1, null)],
            ["exceptionPolicy"] = [() => new TestSlimCache<Item>(clock, settings, "n", "d", null), () => new TestBinaryCache(clock, settings, "n", "d", null), () => new TestPolicyCache(clock, settings, "n", "d", pool, null, 1, null)],
            ["locksPool"] = [() => new TestPolicyCache(clock, settings, null)],
        };
        foreach (var (name, constructors) in nullArguments)
        {
            foreach (var construct in constructors)
            {
                Assert.Throws<ArgumentNullException>(name, construct);
            }
        }

        // A suspect-mark timeout of 0 seconds is rejected, while the 1 used by the other tests is
        // accepted. A negative statistics step is rejected, while null is accepted.
        Assert.Throws<ArgumentOutOfRangeException>("suspectIdentitiesExpirationTimeoutSeconds", () => new TestPolicyCache(clock, settings, "n", "d", pool, policy, 0, null));
        Assert.Throws<ArgumentOutOfRangeException>("timeStatisticsStep", () => new TestPolicyCache(clock, settings, "n", "d", pool, policy, 1, TimeSpan.FromSeconds(-1)));
    }

    /// <summary>
    /// The cache is disposed by hand, not by using, because Dispose is the step under test.
    /// Afterwards the cache reports disabled and empty. The counters read 2 adds: 1 added before
    /// disposal and 1 not added after it.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Self")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void Dispose_TurnsTheCacheOffAndDeclinesLaterAdds(string kind)
    {
        var cache = Caches.Create(kind, Caches.Settings(), new TestClock());
        cache.Add(1, Anna);

        cache.Dispose();
        cache.Add(1, Anna);

        Assert.False(cache.Enabled);
        Assert.Equal(0, cache.Count);
        var snapShot = Caches.Snap(cache);
        Assert.Equal((2L, 1L, 1L), (snapShot.CountAdd, snapShot.CountAdded, snapShot.CountNotAdded));
    }
}
