/*
 * Caches persons under their own Id, so callers can add a person without passing the key
 * separately.
 */
using SydeVia.Wattle3.Caching;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Self-identifying cache of persons (BaseMemoryCache).
/// </summary>
public sealed class PersonCache(ITimeService timeService, MemoryCacheSettings settings, IExceptionPolicy exceptionPolicy)
    : BaseMemoryCache<Person, int>(timeService, settings, Guid.NewGuid(), "persons", "Self-identifying cache", exceptionPolicy)
{
    protected override int DoGetIdentity(Person instance) => instance.Id;
}
