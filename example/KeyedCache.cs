using SydeVia.Wattle3.Caching;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Keyed cache (BaseMemoryCacheSlim); also the hot objects cache of the update-policy cache.
/// </summary>
public sealed class KeyedCache<TObject>(ITimeService timeService, MemoryCacheSettings settings, IExceptionPolicy exceptionPolicy, string name)
    : BaseMemoryCacheSlim<TObject, int>(timeService, settings, Guid.NewGuid(), name, "Keyed cache", exceptionPolicy);
