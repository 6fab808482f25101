using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Time service on the system time.
/// </summary>
public sealed class SystemTimeService : ITimeService
{
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
}
