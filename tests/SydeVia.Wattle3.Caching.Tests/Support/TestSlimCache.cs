/*
 * Int-keyed cache for any object type; tests use it for Item and as the hot cache of MemoryEntry
 * items. The long constructor lets tests pass null arguments.
 */
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

public sealed class TestSlimCache<TObject> : BaseMemoryCacheSlim<TObject, int>
{
    public TestSlimCache(ITimeService timeService, MemoryCacheSettings settings)
        : this(timeService, settings, "slim", "keyed cache", new RecordingExceptionPolicy())
    {
    }

    public TestSlimCache(ITimeService timeService, MemoryCacheSettings settings, string name, string description, IExceptionPolicy exceptionPolicy)
        : base(timeService, settings, Guid.NewGuid(), name, description, exceptionPolicy)
    {
    }
}
