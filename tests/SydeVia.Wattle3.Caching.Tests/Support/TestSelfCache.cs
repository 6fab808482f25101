/*
 * Self-identifying cache whose identity for an Item is its Id, so Add without a key stores under
 * that Id.
 */
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

public sealed class TestSelfCache(ITimeService timeService, MemoryCacheSettings settings)
    : BaseMemoryCache<Item, int>(timeService, settings, Guid.NewGuid(), "self", "self-identifying cache", new RecordingExceptionPolicy())
{
    protected override int DoGetIdentity(Item instance) => instance.Id;
}
