/*
 * Reads snapshots of the Slim, Binary and Policy caches. It checks the settings text, that the
 * well-known value keys agree with the snapshot properties, and that uptime follows the caller's
 * clock. The last test uses TimeStatisticsCollector directly, and it sleeps in real time, because
 * its step is measured on the real clock, not the TestClock.
 */
using System.Reflection;
using SydeVia.Wattle3.Caching.Tests.Support;
using SydeVia.Wattle3.Infrastructures.Monitors;
using static SydeVia.Wattle3.Caching.MemoryCacheSettings;

namespace SydeVia.Wattle3.Caching.Tests;

/// <summary>
/// Snapshot contents of each cache's monitor, and the time statistics behind the add timings.
/// </summary>
public class MonitorTests
{
    /// <summary>
    /// A limit of 5 in absolute mode and no limit in sliding mode must give different lines of
    /// text. The fill factor of 80 comes from Caches.Settings. The timeout line has a different
    /// label in each mode.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void SettingsText_DescribesLimitFillFactorAndExpiryPolicy(string kind)
    {
        var clock = new TestClock();
        using var absolute = Caches.Create(kind, Caches.Settings(maxItems: 5), clock);
        using var sliding = Caches.Create(kind, Caches.Settings(mode: ExpirationTimeoutMode.Sliding), clock);

        var absoluteText = Caches.Snap(absolute).Settings;
        var slidingText = Caches.Snap(sliding).Settings;

        Assert.Contains("Максимальное количество элементов: 5", absoluteText);
        Assert.Contains("Фактор заполнения: 80 %", absoluteText);
        Assert.Contains("Политика удаления элемента: В точное время", absoluteText);
        Assert.Contains($"Интервал существования элемента: {Caches.Timeout}", absoluteText);
        Assert.Contains("Максимальное количество элементов: Нет ограничений", slidingText);
        Assert.Contains("Политика удаления элемента: По времени", slidingText);
        Assert.Contains($"Интервал удаления элемента: {Caches.Timeout}", slidingText);
    }

    /// <summary>
    /// Every public static field of the well-known key class whose name matches a snapshot property
    /// must map, through Values, to that property's value. Fields with no matching property are
    /// skipped. At least 13 matches are required, so a test that matches nothing cannot pass.
    /// </summary>
    [Theory]
    [InlineData("Slim")]
    [InlineData("Binary")]
    [InlineData("Policy")]
    public void WellknownKeys_CarryTheSameValuesAsTheProperties_AndUptimeFollowsTheClock(string kind)
    {
        var clock = new TestClock();
        using var cache = Caches.Create(kind, Caches.Settings(), clock);
        cache.Add(1, new Item(1, "Anna"));
        cache.TryGet(1, out _);
        cache.TryGet(2, out _);
        cache.Remove(1);
        clock.Advance(TimeSpan.FromMinutes(7));

        var snapShot = Caches.Snap(cache);

        Assert.Equal(TimeSpan.FromMinutes(7), snapShot.Uptime);
        var compared = 0;
        foreach (var key in typeof(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var property = snapShot.GetType().GetProperty(key.Name);
            if (property is not null)
            {
                Assert.Equal(property.GetValue(snapShot), snapShot.Values[(string)key.GetValue(null)]);
                compared++;
            }
        }
        Assert.True(compared >= 13);
    }

    /// <summary>
    /// With a zero step the collector keeps every time: 10, 30 and 20 ms give a count of 3, a min
    /// of 10, a max of 30 and an average of 20. With a 300 ms step, a 400 ms sleep empties the
    /// statistics, and the next 40 ms alone sets the new minimum.
    /// </summary>
    [Fact]
    public void TimeStatisticsCollector_SummarisesTimes_AndStartsAfreshAfterTheStep()
    {
        var total = new TimeStatisticsCollector(TimeSpan.Zero);
        foreach (var milliseconds in new[] { 10, 30, 20 })
        {
            total.AddTime(TimeSpan.FromMilliseconds(milliseconds));
        }
        var statistics = total.GetStatistics();
        Assert.Equal((3L, 10d, 30d, 20d), (statistics.Count, statistics.Min.TotalMilliseconds, statistics.Max.TotalMilliseconds, statistics.Average.TotalMilliseconds));

        var stepped = new TimeStatisticsCollector(TimeSpan.FromMilliseconds(300));
        stepped.AddTime(TimeSpan.FromMilliseconds(10));
        Assert.Equal(1, stepped.GetStatistics().Count);
        Thread.Sleep(400);
        Assert.Equal(0, stepped.GetStatistics().Count);
        stepped.AddTime(TimeSpan.FromMilliseconds(40));
        Assert.Equal(TimeSpan.FromMilliseconds(40), stepped.GetStatistics().Min);
    }
}
