/*
 * Wraps BaseMemoryCacheWithUpdatePolicy for Item, keyed by Id and stored as UTF-8 JSON bytes. The
 * short constructor fixes the suspect-mark timeout at 1 second and the statistics step at null.
 * The tests rely on that 1 second when they advance the clock by 2.
 */
using System.Text.Json;
using SydeVia.Wattle3.Caching.Interfaces;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

public sealed class TestPolicyCache : BaseMemoryCacheWithUpdatePolicy<Item, int>
{
    public TestPolicyCache(ITimeService timeService, MemoryCacheSettings settings, ILocksPool<int> locksPool, IMemoryCacheSlim<MemoryEntry<Item>, int> hotObjectsCache = null)
        : this(timeService, settings, "policy", "update-policy cache", locksPool, new RecordingExceptionPolicy(), 1, null, hotObjectsCache)
    {
    }

    public TestPolicyCache(ITimeService timeService, MemoryCacheSettings settings, string name, string description, ILocksPool<int> locksPool,
        IExceptionPolicy exceptionPolicy, int suspectIdentitiesExpirationTimeoutSeconds, TimeSpan? timeStatisticsStep, IMemoryCacheSlim<MemoryEntry<Item>, int> hotObjectsCache = null)
        : base(timeService, settings, Guid.NewGuid(), name, description, locksPool, exceptionPolicy, suspectIdentitiesExpirationTimeoutSeconds, timeStatisticsStep, hotObjectsCache)
    {
    }

    /// <summary>
    /// DoSelectObject forwards here with the stored bytes and the new item when an add meets an
    /// existing entry for the same identity. The default New lets each add replace the one before,
    /// until a test swaps the delegate.
    /// </summary>
    public Func<byte[], Item, MemoryCacheSelectObjectResult> Select { get; set; } = (_, _) => MemoryCacheSelectObjectResult.New;

    protected override int DoGetIdentity(Item instance) => instance.Id;

    protected override MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, Item newInstance) => Select(existsInstanceData, newInstance);

    protected override Item DoGetObjectInstance(byte[] data) => JsonSerializer.Deserialize<Item>(data);

    protected override byte[] DoGetObjectBytes(Item instance) => JsonSerializer.SerializeToUtf8Bytes(instance);
}
