using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

/// <summary>
/// Settable clock handed in as the caller's time service.
/// </summary>
public sealed class TestClock : ITimeService
{
    public DateTimeOffset Now { get; set; } = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public void Advance(TimeSpan span) => Now += span;
}
